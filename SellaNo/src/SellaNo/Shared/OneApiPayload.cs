/*
 * Describes the oneAPI installer, which is delivered in fixed-size parts that are each checked by
 * size and SHA-256. It also holds the rules around it: which aiEnv values need it, how the install
 * marker and free space are judged, and how the space detail is packed into a '|'-separated string
 * and read back. Parts, AiEnvs and TotalPartBytes build fresh values on each read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SellaNo.Shared {
    public sealed class OneApiPart {
        public string Name;
        public long Size;
        public string Sha256;
    }

    public static class OneApiPayload {
        public const string StepName = "oneapi";
        public const string InstallerName = "intel-oneapi-base-toolkit-2025.3.1.35_offline.exe";
        /// <summary>
        /// Equals the sum of the two part sizes in Parts.
        /// </summary>
        public const long InstallerSize = 2550496224L;
        public const string InstallerArguments = "-s -a --silent --eula accept";
        public const string MarkerValueName = "OneApiInstalled";
        public const string DownloadFolderName = "oneapi";
        public const int RequiredFreeGb = 30;
        // status phase values between the helper and CalmeNia (ProgressLine/TryParseProgress).
        public const string PhaseDownload = "download";
        public const string PhaseVerify = "verify";
        public const string PhaseInstall = "install";
        const long Gb = 1073741824L;

        public static string[] AiEnvs {
            get { return new[] { "7", "8", "14" }; }
        }

        public static OneApiPart[] Parts {
            get {
                return new[] {
                    new OneApiPart { Name = "intel-oneapi-base-toolkit-2025.3.1.35_offline.exe.part000", Size = 2097152000L, Sha256 = "b7f41f641988965dc04ef3c41c26f0ff325b5358b1ea1b675b150acff5c99728" },
                    new OneApiPart { Name = "intel-oneapi-base-toolkit-2025.3.1.35_offline.exe.part001", Size = 453344224L, Sha256 = "7407f3d2f4edd4bc5580bfc2998a56429d9612ecec496c023281cb7b730af134" }
                };
            }
        }

        public static long TotalPartBytes {
            get {
                long total = 0;
                foreach (var p in Parts) total += p.Size;
                return total;
            }
        }

        public static bool Needed(string aiEnv) {
            if (aiEnv == null) return false;
            var env = aiEnv.Trim();
            // The comparison is exact and ordinal after trimming, so " 8 " matches but "08" does
            // not.
            foreach (var item in AiEnvs) if (item == env) return true;
            return false;
        }

        public static bool AlreadyInstalled(string markerValue) {
            // True only when the marker names this exact installer file, ignoring case and
            // surrounding spaces. A marker naming any other file reads as not installed.
            return markerValue != null
                && string.Equals(markerValue.Trim(), InstallerName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool SpaceEnough(long freeBytes) {
            // 30 GiB = 32212254720 bytes; Gb is a long, so the multiplication stays in long.
            return freeBytes >= RequiredFreeGb * Gb;
        }

        public static string SpaceDetail(string driveRoot, long freeBytes) {
            var drive = (driveRoot ?? "").Trim().TrimEnd('\\', '/');
            // Free space is given in whole GiB, rounded down, and a negative value reports as 0.
            // For example, "D:\" with 10,737,418,240 free bytes gives "D:|30|10".
            long freeGb = freeBytes < 0 ? 0 : freeBytes / Gb;
            return drive + "|" + RequiredFreeGb.ToString(CultureInfo.InvariantCulture) + "|" + freeGb.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseSpaceDetail(string detail, out string drive, out string neededGb, out string freeGb) {
            drive = neededGb = freeGb = null;
            if (detail == null) return false;
            var fields = detail.Split('|');
            // The values come back as unparsed strings. An empty field or a count other than three
            // fails, so a drive name containing '|' is rejected.
            if (fields.Length != 3 || fields[0].Length == 0 || fields[1].Length == 0 || fields[2].Length == 0) return false;
            drive = fields[0];
            neededGb = fields[1];
            freeGb = fields[2];
            return true;
        }

        public static string PartUrl(string baseUrl, string partName) {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            // Trailing slashes on the base are dropped so that exactly one '/' joins it to the
            // part name.
            return baseUrl.Trim().TrimEnd('/') + "/" + partName;
        }

        /// <summary>
        /// The hash comparison trims the input and ignores case, so uppercase hex from another
        /// source still matches.
        /// </summary>
        public static bool PartMatches(OneApiPart part, long actualSize, string actualSha256) {
            return part != null
                && actualSize == part.Size
                && actualSha256 != null
                && string.Equals(actualSha256.Trim(), part.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        public static string Sha256Hex(Stream stream) {
            using (var sha = new SHA256CryptoServiceProvider()) {
                var sb = new System.Text.StringBuilder(64);
                // Hashes from the stream's current position to its end. The lowercase two-digit
                // hex gives 64 characters, the same form as the values in Parts.
                var hash = sha.ComputeHash(stream);
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static int Percent(long doneBytes, long totalBytes) {
            if (totalBytes <= 0 || doneBytes <= 0) return 0;
            if (doneBytes >= totalBytes) return 100;
            // Multiplies in long before dividing, then truncates. For example, 1,000 of 3,000
            // bytes gives 33; the result reaches 100 only when done meets total.
            return (int)(doneBytes * 100 / totalBytes);
        }
    }
}
