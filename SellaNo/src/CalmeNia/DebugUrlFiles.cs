using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalmeNia
{
    /// Creates or removes the per-install UTF-8 files that override the updater and Kemo URLs.
    ///
    /// Both files are in the given home directory: `<home>/DebugUpdaterURL` and
    /// `<home>/DebugKemoURL`. A supplied value must be an absolute http or https URL with no
    /// whitespace, control characters, or length over 2048 characters; anything else is rejected and
    /// the file is left as it was. A supplied empty or whitespace-only value removes the file.
    ///
    /// Content is the exact supplied bytes encoded UTF-8 with no byte order mark and no newline,
    /// replacing any existing file through a temporary file in the same directory.
    internal static class DebugUrlFiles
    {
        internal const string UpdaterFileName = "DebugUpdaterURL";
        internal const string KemoFileName = "DebugKemoURL";
        internal const string UpdaterSwitch = "/debugUpdaterUrl";
        internal const string KemoSwitch = "/debugKemoUrl";
        internal const int MaxUrlLength = 2048;

        internal static bool IsAcceptableUrl(string value)
        {
            // The length limit counts UTF-16 chars, not encoded bytes, so a 2048-char URL with
            // non-ASCII text writes more than 2048 bytes.
            if (string.IsNullOrEmpty(value) || value.Length > MaxUrlLength) return false;
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (char ch in value)
            {
                if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return false;
            }
            return true;
        }

        /// The value following a switch in a raw child argument array: absent -> null, last -> empty.
        internal static string SwitchValue(string[] args, string switchName)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length; i++)
            {
                // Only the first occurrence of the switch counts; later repeats are ignored.
                if (!string.Equals(args[i], switchName, StringComparison.OrdinalIgnoreCase)) continue;
                if (i + 1 >= args.Length) return "";
                string next = args[i + 1];
                // A following token that starts with "/" is read as the next switch, giving ""
                // (which removes the file) rather than taking it as the value.
                return next.StartsWith("/", StringComparison.Ordinal) ? "" : next;
            }
            return null;
        }

        /// Applies both files in place against the install directory. `log` receives an outcome line
        /// per file; a rejected or failed outcome names which file it was followed by the reason.
        internal static List<DebugUrlResult> Apply(string homeDirectory, string updaterUrl, string kemoUrl,
            Action<string> log)
        {
            // The updater file is always handled before the Kemo file, and a failure in the first
            // does not stop the second.
            return new List<DebugUrlResult>
            {
                ApplyOne(homeDirectory, UpdaterFileName, updaterUrl, log),
                ApplyOne(homeDirectory, KemoFileName, kemoUrl, log)
            };
        }

        private static DebugUrlResult ApplyOne(string homeDirectory, string name, string value, Action<string> log)
        {
            var result = new DebugUrlResult { Name = name };
            // Null, empty and whitespace-only values all mean remove, so they never reach URL
            // validation.
            bool empty = string.IsNullOrWhiteSpace(value);
            string path = null;
            try
            {
                // A null home directory yields a bare file name, which resolves against the
                // process working directory.
                path = Path.Combine(homeDirectory ?? "", name);
                if (empty)
                {
                    if (!File.Exists(path)) { result.Outcome = DebugUrlOutcome.NotPresent; }
                    else
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                        result.Outcome = DebugUrlOutcome.Removed;
                    }
                }
                else if (!IsAcceptableUrl(value))
                {
                    result.Outcome = DebugUrlOutcome.Rejected;
                    result.Detail = "not an http(s) URL without whitespace or control characters, at most "
                        + MaxUrlLength + " characters";
                    result.Blocking = true;
                }
                else
                {
                    // UTF-8 without BOM and without a newline: exactly the supplied bytes.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(value);
                    // The temp file sits beside the target so the copy stays within one directory;
                    // a leftover ".tmp" from an earlier failed run is simply overwritten.
                    string temp = path + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temp, bytes);
                        // Clears read-only and similar attributes first, since File.Copy with
                        // overwrite throws on a read-only target.
                        if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                        File.Copy(temp, path, true);
                    }
                    finally
                    {
                        // Cleanup failure is swallowed so it cannot turn a completed write into
                        // Failed or hide the exception that reached this finally.
                        try { File.Delete(temp); } catch { }
                    }
                    result.Outcome = DebugUrlOutcome.Written;
                    result.Detail = bytes.Length + " bytes";
                }
            }
            catch (Exception ex)
            {
                result.Outcome = DebugUrlOutcome.Failed;
                result.Detail = ex.Message;
                // A failed removal is not blocking, because an empty value only asks for the file
                // to be gone; a failed write of a real URL is.
                result.Blocking = !empty;
            }
            Write(log, result);
            return result;
        }

        private static void Write(Action<string> log, DebugUrlResult result)
        {
            string line;
            switch (result.Outcome)
            {
                case DebugUrlOutcome.Written:
                    line = "Debug URL file written: " + result.Name + " (" + result.Detail + ")";
                    break;
                case DebugUrlOutcome.Removed:
                    line = "Debug URL file removed: " + result.Name;
                    break;
                case DebugUrlOutcome.NotPresent:
                    line = "Debug URL file not present: " + result.Name;
                    break;
                case DebugUrlOutcome.Rejected:
                    line = "Debug URL file rejected: " + result.Name + " (" + result.Detail + ")";
                    break;
                default:
                    line = "Debug URL file failed: " + result.Name + " (" + result.Detail + ")";
                    break;
            }
            // A throwing log callback is ignored so logging cannot change the outcome already
            // recorded.
            try { if (log != null) log(line); } catch { }
        }
    }
}
