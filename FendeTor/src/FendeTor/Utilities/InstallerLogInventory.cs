/*
 * Chooses which installer log files go into a snapshot and in what order. Each main log
 * "darlin™_<14 digits>.log" forms a unit with the package logs that share its stamp, plus speed
 * and identity logs whose names come from SpeedLogName and IdentityLogName. "CalmeNia-*.log"
 * helper logs from the temp origin are added as tails. SelectPending filters main logs by age,
 * size and upload state, then spends a 40 MiB budget newest first. SelectCompanions gathers the
 * current session's files without limits. MarkUploaded stores each tracked entry's Length, so
 * passing the list returned by InstallerLogArchive.AddEntries records what was actually copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SellaNo.Installer;

namespace FendeTor.Utilities
{
    /// <summary>
    /// One file found on disk. Origin labels where it was found, with TempOrigin marking the temp
    /// directory; Name is the bare file name and Path the full path.
    /// </summary>
    internal sealed class InstallerLogCandidate
    {
        public string Origin;
        public string Name;
        public string Path;
        public long Length;
        public DateTime LastWriteUtc;
    }

    /// <summary>
    /// Key ("origin/name") indexes the upload state. TailBytes of 0 means a whole copy, and a
    /// positive value keeps only that many last bytes. Only Tracked entries are recorded as
    /// uploaded.
    /// </summary>
    internal sealed class InstallerLogEntry
    {
        public string Key;
        public string EntryName;
        public string SourcePath;
        public long TailBytes;
        public bool Tracked;
        public long Length;
    }

    internal sealed class InstallerLogSelection
    {
        public List<InstallerLogEntry> Entries = new List<InstallerLogEntry>();
        /// <summary>
        /// Each line is "name", a tab, then a reason such as "too-old" or "budget".
        /// </summary>
        public List<string> Skipped = new List<string>();
    }

    internal static class InstallerLogInventory
    {
        /// <summary>
        /// Group 1 is the 14-digit stamp that ties package logs to their main log.
        /// </summary>
        internal static readonly Regex MainLogName =
            new Regex(@"^darlin™_(\d{14})\.log$", RegexOptions.CultureInvariant);
        internal static readonly Regex PackageLogName = new Regex(
            @"^darlin™_(\d{14})_\d{3}_[A-Za-z0-9._]+\.log$", RegexOptions.CultureInvariant);
        internal static readonly Regex HelperLogName = new Regex(
            @"^CalmeNia-[A-Za-z0-9{}-]+\.log$", RegexOptions.CultureInvariant);

        internal const long MaxFileBytes = 50 * 1024 * 1024;
        internal const long MaxInputBytes = 40 * 1024 * 1024;
        /// <summary>
        /// An uploaded main log is selected again only after growing by more than 64 KiB: if
        /// recorded at 100,000 bytes, it is skipped until it exceeds 165,536.
        /// </summary>
        internal const long RegrowthBytes = 64 * 1024;
        internal const int MaxAgeDays = 30;
        internal const string StateFileName = "darlin-installer-uploaded.txt";
        internal const string TempOrigin = "temp";

        internal static InstallerLogSelection SelectPending(
            IEnumerable<InstallerLogCandidate> candidates,
            IDictionary<string, long> uploaded, string currentMainLogName, DateTime nowUtc)
        {
            InstallerLogSelection result = new InstallerLogSelection();
            List<InstallerLogCandidate> all = candidates.ToList();
            List<InstallerLogCandidate> mains = new List<InstallerLogCandidate>();
            // Newest main logs come first, so the budget goes to the most recent sessions.
            foreach (InstallerLogCandidate main in all.Where(c => MainLogName.IsMatch(c.Name))
                .OrderByDescending(c => c.LastWriteUtc))
            {
                string reject = Reject(main, currentMainLogName, nowUtc);
                if (reject != null)
                {
                    result.Skipped.Add(main.Name + "\t" + reject);
                    continue;
                }
                long prior;
                // Keys are looked up as "origin/name", the same form MarkUploaded writes.
                if (uploaded != null && uploaded.TryGetValue(KeyOf(main), out prior)
                    && main.Length <= prior + RegrowthBytes)
                    continue;
                mains.Add(main);
            }
            // With no pending main log, nothing is selected at all, not even helper logs.
            if (mains.Count == 0) return result;

            long budgetUsed = 0;
            bool budgetExhausted = false;
            foreach (InstallerLogCandidate main in mains)
            {
                List<InstallerLogCandidate> unit = new List<InstallerLogCandidate> { main };
                unit.AddRange(PackageLogsOf(all, main));
                // A unit is the main log plus its package logs, counted at full length, and it is
                // taken or skipped as a whole.
                long cost = unit.Sum(c => c.Length);
                // Once one unit does not fit, every later and older unit is skipped too, even a
                // smaller one.
                if (budgetExhausted || budgetUsed + cost > MaxInputBytes)
                {
                    budgetExhausted = true;
                    foreach (InstallerLogCandidate skipped in unit)
                        result.Skipped.Add(skipped.Name + "\tbudget");
                    continue;
                }
                budgetUsed += cost;
                foreach (InstallerLogCandidate file in unit)
                    result.Entries.Add(Whole(file));

                // Index just after this unit's main log. With 3 entries before and a unit of 3,
                // the main sits at index 3 and the slot is 4. Speed goes there, identity follows,
                // and the package logs move down.
                int sidecarSlot = result.Entries.Count - unit.Count + 1;
                InstallerLogCandidate speed = SpeedLogOf(all, main);
                // Sidecars that do not fit are left out without a Skipped line and do not end the
                // budget.
                if (speed != null && budgetUsed + speed.Length <= MaxInputBytes)
                {
                    budgetUsed += speed.Length;
                    result.Entries.Insert(sidecarSlot++,
                        WholeAs(speed, SpeedLogName.ZipEntryForHistory(speed.Name)));
                }
                InstallerLogCandidate identity = IdentityLogOf(all, main);
                if (identity != null && budgetUsed + identity.Length <= MaxInputBytes)
                {
                    budgetUsed += identity.Length;
                    result.Entries.Insert(sidecarSlot,
                        WholeAs(identity, IdentityLogName.ZipEntryForHistory(identity.Name)));
                }
            }

            foreach (InstallerLogCandidate helper in HelperLogs(all))
            {
                // A helper costs at most 5 MiB, since only its tail is copied: a 12 MiB helper
                // counts as 5 MiB. Helpers are untracked, so they are chosen on every run that has
                // a pending main log.
                long capture = Math.Min(helper.Length, InstallerLogArchive.MaxCompanionBytes);
                if (budgetUsed + capture > MaxInputBytes)
                {
                    result.Skipped.Add(helper.Name + "\tbudget");
                    continue;
                }
                budgetUsed += capture;
                result.Entries.Add(Tail(helper));
            }
            return result;
        }

        /// <summary>
        /// No age, size, budget or upload-state checks apply here. Sidecars use the fixed ZipEntry
        /// names, and helper tails are added even when no main log is known.
        /// </summary>
        internal static InstallerLogSelection SelectCompanions(
            IEnumerable<InstallerLogCandidate> candidates, string currentMainLogName)
        {
            InstallerLogSelection result = new InstallerLogSelection();
            List<InstallerLogCandidate> all = candidates.ToList();
            // The live session's own main log may be missing from the inventory,
            // so its companions come from its name.
            InstallerLogCandidate main = all.FirstOrDefault(c =>
                c.Origin == TempOrigin && c.Name == currentMainLogName);
            if (main == null && currentMainLogName != null && MainLogName.IsMatch(currentMainLogName))
                main = new InstallerLogCandidate { Origin = TempOrigin, Name = currentMainLogName };
            if (main != null)
            {
                foreach (InstallerLogCandidate file in PackageLogsOf(all, main))
                    result.Entries.Add(Whole(file));
                InstallerLogCandidate speed = SpeedLogOf(all, main);
                if (speed != null) result.Entries.Add(WholeAs(speed, SpeedLogName.ZipEntry));
                InstallerLogCandidate identity = IdentityLogOf(all, main);
                if (identity != null) result.Entries.Add(WholeAs(identity, IdentityLogName.ZipEntry));
            }
            foreach (InstallerLogCandidate helper in HelperLogs(all))
                result.Entries.Add(Tail(helper));
            return result;
        }

        /// <summary>
        /// Ignores case and trailing separators, so "C:\Logs\" equals "c:\logs".
        /// </summary>
        internal static bool SameDirectory(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(left.TrimEnd('\\', '/'), right.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expects lines of "key", tab, length. Lines with another field count, an empty key, or a
        /// non-integer or negative length are ignored, and a later duplicate key wins. "\r\n"
        /// endings are accepted.
        /// </summary>
        internal static Dictionary<string, long> ParseUploadState(string text)
        {
            Dictionary<string, long> result = new Dictionary<string, long>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return result;
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.TrimEnd('\r');
                string[] fields = trimmed.Split('\t');
                long length;
                if (fields.Length != 2 || fields[0].Length == 0
                    || !long.TryParse(fields[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out length) || length < 0)
                    continue;
                result[fields[0]] = length;
            }
            return result;
        }

        internal static string FormatUploadState(IDictionary<string, long> state)
        {
            StringBuilder builder = new StringBuilder();
            // Sorted by ordinal key so the same state always yields the same text, which
            // ParseUploadState reads back.
            foreach (KeyValuePair<string, long> pair in state.OrderBy(p => p.Key, StringComparer.Ordinal))
                builder.Append(pair.Key).Append('\t').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return builder.ToString();
        }

        internal static void MarkUploaded(IDictionary<string, long> state,
            IEnumerable<InstallerLogEntry> entries)
        {
            // Helper tails are untracked and never recorded; a new length replaces any earlier one
            // for the same key.
            foreach (InstallerLogEntry entry in entries.Where(e => e.Tracked))
                state[entry.Key] = entry.Length;
        }

        internal static string FormatHistory(string reason, DateTime nowUtc, InstallerLogSelection selection)
        {
            StringBuilder builder = new StringBuilder();
            // Header line: reason and the time in round-trip ("o") format. Then one line per entry
            // with its length and "tail" or "whole", then one "skipped" line per Skipped item.
            builder.Append("installer log history\t").Append(reason).Append('\t')
                .Append(nowUtc.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            foreach (InstallerLogEntry entry in selection.Entries)
                builder.Append(entry.EntryName).Append('\t')
                    .Append(entry.Length.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(entry.TailBytes > 0 ? "tail" : "whole").Append('\n');
            foreach (string skipped in selection.Skipped)
                builder.Append("skipped\t").Append(skipped).Append('\n');
            return builder.ToString();
        }

        /// <summary>
        /// Returns a reason for skipping the main log, or null when it may be used.
        /// </summary>
        private static string Reject(InstallerLogCandidate main, string currentMainLogName,
            DateTime nowUtc)
        {
            // Only this launch's own main log is spared; older main logs age out
            // through the 30-day window instead.
            if (currentMainLogName != null && string.Equals(main.Name, currentMainLogName, StringComparison.Ordinal))
                return "current";
            if (main.Length <= 0) return "empty";
            if (main.Length > MaxFileBytes) return "too-large";
            // A main log last written more than 30 days before nowUtc is rejected.
            if (main.LastWriteUtc < nowUtc.AddDays(-MaxAgeDays)) return "too-old";
            return null;
        }

        private static IEnumerable<InstallerLogCandidate> PackageLogsOf(
            List<InstallerLogCandidate> all, InstallerLogCandidate main)
        {
            string stamp = MainLogName.Match(main.Name).Groups[1].Value;
            // Only files from the main log's own origin count, within the per-file size limit.
            // Ordinal name order puts "_001_" before "_002_".
            return all.Where(c => c.Origin == main.Origin && c.Length > 0 && c.Length <= MaxFileBytes
                && PackageLogName.IsMatch(c.Name)
                && PackageLogName.Match(c.Name).Groups[1].Value == stamp)
                .OrderBy(c => c.Name, StringComparer.Ordinal);
        }

        private static InstallerLogCandidate SpeedLogOf(List<InstallerLogCandidate> all,
            InstallerLogCandidate main)
        {
            string expected = SpeedLogName.ForMainLog(main.Name);
            // ForMainLog falls back to the bare zip entry name when the main name has no usable
            // stamp. Matching it would attach another session's speed log, so no speed log is used.
            if (expected == SpeedLogName.ZipEntry) return null;
            return all.FirstOrDefault(c => c.Origin == main.Origin && c.Length > 0
                && c.Length <= MaxFileBytes && c.Name == expected);
        }

        private static InstallerLogCandidate IdentityLogOf(List<InstallerLogCandidate> all,
            InstallerLogCandidate main)
        {
            string expected = IdentityLogName.ForMainLog(main.Name);
            if (expected == null) return null;
            // A null expected name means none could be derived for this main log.
            return all.FirstOrDefault(c => c.Origin == main.Origin && c.Length > 0
                && c.Length <= MaxFileBytes && c.Name == expected);
        }

        private static InstallerLogEntry WholeAs(InstallerLogCandidate candidate, string entryName)
        {
            InstallerLogEntry entry = Whole(candidate);
            entry.EntryName = entryName;
            return entry;
        }

        private static IEnumerable<InstallerLogCandidate> HelperLogs(List<InstallerLogCandidate> all)
        {
            return all.Where(c => c.Origin == TempOrigin && c.Length > 0 && HelperLogName.IsMatch(c.Name))
                .OrderBy(c => c.Name, StringComparer.Ordinal);
        }

        private static string KeyOf(InstallerLogCandidate candidate)
        {
            return candidate.Origin + "/" + candidate.Name;
        }

        /// <summary>
        /// Temp-origin entries keep the bare name, while others become "origin/name", which AddTail
        /// turns into a subdirectory.
        /// </summary>
        private static InstallerLogEntry Whole(InstallerLogCandidate candidate)
        {
            return new InstallerLogEntry
            {
                Key = KeyOf(candidate),
                EntryName = candidate.Origin == TempOrigin ? candidate.Name : candidate.Origin + "/" + candidate.Name,
                SourcePath = candidate.Path,
                TailBytes = 0,
                Tracked = true,
                Length = candidate.Length
            };
        }

        /// <summary>
        /// Tail entries keep the bare name and copy at most MaxCompanionBytes from the end.
        /// </summary>
        private static InstallerLogEntry Tail(InstallerLogCandidate candidate)
        {
            return new InstallerLogEntry
            {
                Key = KeyOf(candidate),
                EntryName = candidate.Name,
                SourcePath = candidate.Path,
                TailBytes = InstallerLogArchive.MaxCompanionBytes,
                Tracked = false,
                Length = candidate.Length
            };
        }
    }
}
