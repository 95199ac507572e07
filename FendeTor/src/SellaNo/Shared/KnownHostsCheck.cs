using System;
using System.Globalization;
using System.IO;

namespace SellaNo.Shared {

    public sealed class KnownHostsReport {
        public string Path;
        public int Line;
    }

    /// <summary>
    /// The Bolt machine step exits with 27 when the user's known_hosts cannot be read, and leaves a
    /// report in TEMP: the file's path on the first line, the bad line's number on the second.
    /// </summary>
    public static class KnownHostsCheck {
        public const string ReportName = "CalmeNia-KnownHosts.txt";

        public static string ReportPath() {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), ReportName);
        }

        /// <summary>
        /// Null when the report is missing or does not hold a path and a positive line number.
        /// </summary>
        public static KnownHostsReport ReadReport(string path) {
            try {
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path);
                int line;
                if (lines.Length < 2 || string.IsNullOrWhiteSpace(lines[0]) ||
                    !int.TryParse(lines[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out line) || line < 1) return null;
                return new KnownHostsReport { Path = lines[0].Trim(), Line = line };
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        public static string DefaultKnownHostsPath() {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");
        }
    }
}
