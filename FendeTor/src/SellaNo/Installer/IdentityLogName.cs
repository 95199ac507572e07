using System.Text.RegularExpressions;

namespace SellaNo.Installer
{
    /// <summary>
    /// Names for the launch-identity document: the main-log-derived
    /// <c>darlin™_YYYYMMDDHHMMSS_identity.json</c> sidecar and its zip entry names.
    /// </summary>
    internal static class IdentityLogName
    {
        // Untimestamped zip entry name for the identity document.
        internal const string ZipEntry = "installer_identity.json";

        // A main log is named darlin™_YYYYMMDDHHMMSS.log; recover that
        // exact stamp so sibling log files can share it.
        private static readonly Regex MainLog =
            new Regex(@"^darlin™_(\d{14})\.log$", RegexOptions.CultureInvariant);

        internal static readonly Regex Pattern =
            new Regex(@"^darlin™_(\d{14})_identity\.json$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns null unless the name is exactly darlin™_ followed by 14 digits and .log. For
        /// "darlin™_20240101120000.log" it gives "darlin™_20240101120000_identity.json".
        /// </summary>
        internal static string ForMainLog(string mainLogFileName)
        {
            Match m = mainLogFileName == null ? null : MainLog.Match(mainLogFileName);
            return m != null && m.Success ? "darlin™_" + m.Groups[1].Value + "_identity.json" : null;
        }

        internal static string PathForMainLog(string mainLogPath)
        {
            if (string.IsNullOrWhiteSpace(mainLogPath)) { return null; }
            string file = ForMainLog(System.IO.Path.GetFileName(mainLogPath));
            if (file == null) { return null; }
            string dir = System.IO.Path.GetDirectoryName(mainLogPath);
            // A bare file name has no directory, so the sidecar name is returned on its own.
            return string.IsNullOrEmpty(dir) ? file : System.IO.Path.Combine(dir, file);
        }

        /// <summary>
        /// A name that does not match the identity pattern falls back to the untimestamped entry.
        /// Two such files would then share the same zip entry name.
        /// </summary>
        internal static string ZipEntryForHistory(string identityFileName)
        {
            Match m = identityFileName == null ? null : Pattern.Match(identityFileName);
            return m != null && m.Success
                ? "installer_identity_" + m.Groups[1].Value + ".json"
                : ZipEntry;
        }
    }
}
