/*
 * Decides whether the machine has an SSD partition with room for the install, from size thresholds
 * in gigabytes that arrive as strings. ResolveGateThresholds or ResolveThresholds parses them into
 * a DiskThresholds for one tier (base, CUDA or ROCm). Check then lists the ready fixed and
 * removable drives and asks the caller's probes for each drive's bus and SSD state. It classifies
 * each drive and settles a single verdict, writing the thresholds, each probed drive and the
 * verdict to the caller's log. DialogKey, DialogText, OptionLabel and BuildPageTexts turn the
 * resulting DiskSpaceResult into the resource key and texts the wizard shows, from strings the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SellaNo.Shared {

    /// <summary>
    /// Parsed sizes plus the tier and reason, which are used only in log lines. Valid is false when
    /// either size fails to parse or is out of range, and Check then stops at InvalidThresholds.
    /// </summary>
    public sealed class DiskThresholds {
        public double CacheGb;
        public double DestinationGb;
        public DiskTier Tier;
        public string Reason = "";
        public bool Valid;
    }

    /// <summary>
    /// One partition as Check sees it. FreeGb and TotalGb are whole gigabytes rounded down, and Ssd
    /// stays null when the probe could not tell.
    /// </summary>
    public sealed class DiskDriveStatus {
        public string Name;
        public DiskDriveReason Reason;
        public long FreeGb;
        public long TotalGb;
        public bool? Ssd;
    }

    /// <summary>
    /// Allowed is true only for the Ok verdict. Drives holds each drive that was probed, which
    /// excludes those the bus probe reports as removable, and EligibleDrives holds the names of the
    /// Eligible ones.
    /// </summary>
    public sealed class DiskSpaceResult {
        public bool Allowed;
        public DiskVerdict Verdict;
        public string SystemDrive = "";
        public List<string> EligibleDrives = new List<string>();
        public string ShortSsdSummary = "";
        public List<DiskDriveStatus> Drives = new List<DiskDriveStatus>();
    }

    /// <summary>
    /// Each Has flag tells whether the matching string has content and should be shown.
    /// </summary>
    public sealed class DiskPageTexts {
        public string List = "";
        public bool HasList;
        public string Note = "";
        public bool HasNote;
    }

    /// <summary>
    /// The system drive keeps a cache reserve; the install goes to an SSD partition with room for
    /// the tier's destination after that reserve (only the system drive pays it). Removable drives
    /// are never offered, and a probe failure is told apart from "not an SSD".
    /// </summary>
    public static class DiskSpaceCheck {
        const string Prefix = "Disk space check: ";
        /// <summary>
        /// One GB here is 2^30 bytes, so 500,000,000,000 free bytes read as 465 GB.
        /// </summary>
        const double BytesPerGb = 1024.0 * 1024 * 1024;

        public static DiskThresholds ResolveThresholds(string cache, string destination, string destinationCuda,
                                                       string destinationRocm, DiskTier tier, string reason) {
            // A blank tier value falls back to the base destination.
            string tierDestination = tier == DiskTier.Cuda ? destinationCuda : tier == DiskTier.Rocm ? destinationRocm : destination;
            if (string.IsNullOrWhiteSpace(tierDestination)) tierDestination = destination;
            var thresholds = new DiskThresholds { Tier = tier, Reason = reason ?? "" };
            // Both sizes parse with the invariant culture, so "1.5" means one and a half on any
            // locale. The cache may be zero but the destination must be above zero. Example: cache
            // "20", tier Cuda with a blank destinationCuda and destination "100" gives CacheGb 20,
            // DestinationGb 100 and Valid true.
            thresholds.Valid = double.TryParse(cache, NumberStyles.Float, CultureInfo.InvariantCulture, out thresholds.CacheGb) && thresholds.CacheGb >= 0 &&
                               double.TryParse(tierDestination, NumberStyles.Float, CultureInfo.InvariantCulture, out thresholds.DestinationGb) && thresholds.DestinationGb > 0;
            return thresholds;
        }

        /// <summary>
        /// The AI environment a preload recorded wins; otherwise the detected GPU picks the tier.
        /// </summary>
        public static DiskThresholds ResolveGateThresholds(string cache, string destination, string destinationCuda,
                                                           string destinationRocm, bool hasNvidia, bool hasAmd, string preloadedAiType) {
            // Any non-blank preloaded value wins, even one that TierForAiEnv maps to Base, such as
            // "3"; the GPU flags are then ignored.
            if (!string.IsNullOrWhiteSpace(preloadedAiType))
                return ResolveThresholds(cache, destination, destinationCuda, destinationRocm, TierForAiEnv(preloadedAiType), "preloaded AI_ENV " + preloadedAiType);
            // NVIDIA takes precedence when both GPU flags are set.
            DiskTier tier = hasNvidia ? DiskTier.Cuda : hasAmd ? DiskTier.Rocm : DiskTier.Base;
            return ResolveThresholds(cache, destination, destinationCuda, destinationRocm, tier, "gpu nvidia=" + hasNvidia + " amd=" + hasAmd);
        }

        /// <summary>
        /// NVIDIA environments (1, 9, 11) need the CUDA destination, AMD ones (2, 10, 12) the ROCm one.
        /// </summary>
        public static DiskTier TierForAiEnv(string aiEnv) {
            int value;
            // After Trim, NumberStyles.None accepts only plain digits. " 9 " gives Cuda, while
            // null, "+9", "-1" or "9.0" fail to parse and give Base.
            if (!int.TryParse((aiEnv ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value)) return DiskTier.Base;
            switch (value) {
                case 1: case 9: case 11: return DiskTier.Cuda;
                case 2: case 10: case 12: return DiskTier.Rocm;
                default: return DiskTier.Base;
            }
        }

        /// <summary>
        /// Builds the drive list from the live machine and hands it to the overload below. The
        /// system drive is the root of the system directory, for example C:\.
        /// </summary>
        public static DiskSpaceResult Check(DiskThresholds thresholds, Func<string, bool?> probeSsd,
                                            Func<string, Tuple<string, bool>> probeBusType, Action<string> log) {
            var drives = new List<DiskDriveStatus>();
            foreach (var drive in DriveInfo.GetDrives()) {
                try {
                    // Drives that are not ready, and drives of any type other than fixed or
                    // removable, are left out. Removable ones are kept here so the bus probe can
                    // report and log them. A drive that throws while being read is skipped without
                    // a log line.
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) continue;
                    drives.Add(new DiskDriveStatus {
                        Name = drive.Name,
                        FreeGb = (long)(drive.AvailableFreeSpace / BytesPerGb),
                        TotalGb = (long)(drive.TotalSize / BytesPerGb)
                    });
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            return Check(thresholds, Path.GetPathRoot(Environment.SystemDirectory), drives, probeSsd, probeBusType, log);
        }

        /// <summary>
        /// Classifies the drives in the order given, then picks one verdict. The Ssd and Reason
        /// fields are written into the passed DiskDriveStatus objects themselves.
        /// </summary>
        public static DiskSpaceResult Check(DiskThresholds thresholds, string systemDrive, IEnumerable<DiskDriveStatus> drives,
                                            Func<string, bool?> probeSsd, Func<string, Tuple<string, bool>> probeBusType, Action<string> log) {
            var result = new DiskSpaceResult { SystemDrive = systemDrive ?? "" };
            // Invalid thresholds return before any probe runs, with empty drive lists and Allowed
            // false.
            if (!thresholds.Valid) {
                result.Verdict = DiskVerdict.InvalidThresholds;
                log(Prefix + "invalid thresholds (tier " + thresholds.Tier + ", " + thresholds.Reason + "); verdict=" + result.Verdict);
                return result;
            }
            log(Prefix + "tier=" + thresholds.Tier + " (" + thresholds.Reason + "), cacheGb=" + thresholds.CacheGb + ", destinationGb=" + thresholds.DestinationGb);
            DiskDriveStatus system = null;
            foreach (var drive in drives) {
                // The match ignores case, so "c:\" matches "C:\".
                bool isSystem = string.Equals(drive.Name, result.SystemDrive, StringComparison.OrdinalIgnoreCase);
                // This is set before the removable skip, so a system drive that is reported as
                // removable still counts for the cache check below.
                if (isSystem) system = drive;
                var bus = probeBusType(drive.Name);
                // A null bus result means the bus is unknown, and the drive is still offered. Only
                // a true removable flag drops the drive, and it does so before the SSD probe runs.
                if (bus != null && bus.Item2) {
                    log(Prefix + drive.Name + " bus=" + bus.Item1 + " removable; not offered");
                    continue;
                }
                drive.Ssd = probeSsd(drive.Name);
                // Only the system drive pays the cache reserve, and room may go negative.
                double room = isSystem ? drive.FreeGb - thresholds.CacheGb : drive.FreeGb;
                // The first match wins: probe failure, then not an SSD, then enough room. Example
                // with cache 20 and destination 100: a system SSD with 110 GB free has room 90, so
                // it is not Eligible, but 110 >= 100 makes it BelowSystemReserve; with 90 GB free
                // it is SpaceShort.
                drive.Reason = drive.Ssd == null ? DiskDriveReason.ProbeFailed
                             : drive.Ssd == false ? DiskDriveReason.NotSsd
                             : room >= thresholds.DestinationGb ? DiskDriveReason.Eligible
                             : isSystem && drive.FreeGb >= thresholds.DestinationGb ? DiskDriveReason.BelowSystemReserve
                             : DiskDriveReason.SpaceShort;
                result.Drives.Add(drive);
                log(Prefix + drive.Name + " bus=" + (bus == null ? "unknown" : bus.Item1) + " ssd=" + (drive.Ssd == null ? "unknown" : drive.Ssd.ToString()) +
                    " free=" + drive.FreeGb + "GB total=" + drive.TotalGb + "GB -> " + drive.Reason);
            }
            result.EligibleDrives = result.Drives.Where(d => d.Reason == DiskDriveReason.Eligible).Select(d => d.Name).ToList();
            // Only SpaceShort SSDs are counted here, so a system drive below the reserve does not
            // appear in the summary.
            var shortSsds = result.Drives.Where(d => d.Reason == DiskDriveReason.SpaceShort && d.Ssd == true).ToList();
            result.ShortSsdSummary = string.Join(",", shortSsds.Select(d => d.Name + "(" + d.FreeGb + "GB free)"));
            // The order sets the priority. A system drive under the cache reserve blocks the
            // install even when another drive is Eligible. Otherwise any eligible drive gives Ok.
            // If no drive is confirmed as an SSD (a probe failure counts as not confirmed), the
            // verdict is NoSsd. A SpaceShort SSD gives SsdSpaceShort, and what remains, such as a
            // lone BelowSystemReserve system drive, gives SpaceShort.
            if (system != null && system.FreeGb < thresholds.CacheGb) result.Verdict = DiskVerdict.SystemCacheShort;
            else if (result.EligibleDrives.Count > 0) result.Verdict = DiskVerdict.Ok;
            else if (!result.Drives.Any(d => d.Ssd == true)) result.Verdict = DiskVerdict.NoSsd;
            else if (shortSsds.Count > 0) result.Verdict = DiskVerdict.SsdSpaceShort;
            else result.Verdict = DiskVerdict.SpaceShort;
            result.Allowed = result.Verdict == DiskVerdict.Ok;
            log(Prefix + "verdict=" + result.Verdict + ", systemDrive=" + result.SystemDrive + ", eligible=" + string.Join(",", result.EligibleDrives) +
                ", shortSsd=" + result.ShortSsdSummary);
            return result;
        }

        /// <summary>
        /// Returns the resource key for the blocking dialog, or null for Ok. SsdSpaceShort takes
        /// the per-drive key only when exactly one SSD is short, and InvalidThresholds and
        /// SpaceShort fall to the general key.
        /// </summary>
        public static string DialogKey(DiskSpaceResult result) {
            switch (result.Verdict) {
                case DiskVerdict.SystemCacheShort: return "Wizard_SystemDrive_SpaceShort";
                case DiskVerdict.NoSsd: return "Wizard_Ssd_NotFound";
                case DiskVerdict.SsdSpaceShort: return SingleShortSsd(result) == null ? "Wizard_Ssd_SpaceShort" : "Wizard_Ssd_SpaceShort_Drive";
                case DiskVerdict.Ok: return null;
                default: return "Wizard_Space_NotEnough";
            }
        }

        /// <summary>
        /// The text for DialogKey's key. A short system drive adds whether another SSD partition
        /// exists to install to.
        /// </summary>
        public static string DialogText(DiskSpaceResult result, string spaceNotEnough, string ssdNotFound, string ssdSpaceShort,
                                        string ssdSpaceShortDrive, string systemDriveSpaceShort, string systemDriveOtherDrive,
                                        string systemDriveNoOtherDrive) {
            switch (result.Verdict) {
                case DiskVerdict.SystemCacheShort:
                    // Any other SSD partition selects the second paragraph, whether or not it has
                    // room. The system drive's own SSD state is not considered here.
                    bool otherSsd = result.Drives.Any(d => d.Ssd == true && !string.Equals(d.Name, result.SystemDrive, StringComparison.OrdinalIgnoreCase));
                    // systemDriveSpaceShort is a format string whose {0} receives the system drive
                    // root.
                    return string.Format(systemDriveSpaceShort, result.SystemDrive) + Environment.NewLine + Environment.NewLine +
                           (otherSsd ? systemDriveOtherDrive : systemDriveNoOtherDrive);
                case DiskVerdict.NoSsd: return ssdNotFound;
                case DiskVerdict.SsdSpaceShort:
                    string drive = SingleShortSsd(result);
                    // ssdSpaceShortDrive receives the single short drive's name as {0}.
                    return drive == null ? ssdSpaceShort : string.Format(ssdSpaceShortDrive, drive);
                case DiskVerdict.Ok: return "";
                default: return spaceNotEnough;
            }
        }

        public static string OptionLabel(string format, DiskDriveStatus drive) {
            // The format string gets {0} the name, {1} the free GB and {2} the total GB, for
            // example "D:\", 465 and 931.
            return string.Format(format, drive.Name, drive.FreeGb, drive.TotalGb);
        }

        /// <summary>
        /// List: the drives that cannot be selected, each with its reason, under the title, and the
        /// reminder that removable drives are not offered. Note: the warning for the selected
        /// partition, or the no-eligible text when nothing can be selected.
        /// </summary>
        public static DiskPageTexts BuildPageTexts(DiskSpaceResult result, string warning, string ineligibleTitle, string noEligible,
                                                   string notSsd, string spaceShort, string probeFailed, string removable) {
            var texts = new DiskPageTexts();
            // Each non-eligible drive is listed. BelowSystemReserve has no text of its own and
            // shows as spaceShort.
            var lines = result.Drives.Where(d => d.Reason != DiskDriveReason.Eligible)
                .Select(d => d.Name + " " + (d.Reason == DiskDriveReason.NotSsd ? notSsd : d.Reason == DiskDriveReason.ProbeFailed ? probeFailed : spaceShort))
                .ToList();
            texts.HasList = lines.Count > 0;
            if (texts.HasList)
                texts.List = ineligibleTitle + Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine + removable;
            // When a drive is eligible and warning is empty, HasNote is false.
            texts.Note = result.EligibleDrives.Count == 0 ? noEligible : warning;
            texts.HasNote = !string.IsNullOrEmpty(texts.Note);
            return texts;
        }

        /// <summary>
        /// Returns the name of the one SSD that is SpaceShort, or null when there are none or
        /// several.
        /// </summary>
        static string SingleShortSsd(DiskSpaceResult result) {
            var names = result.Drives.Where(d => d.Reason == DiskDriveReason.SpaceShort && d.Ssd == true).Select(d => d.Name).ToList();
            return names.Count == 1 ? names[0] : null;
        }
    }
}
