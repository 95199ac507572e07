/*
 * Holds the fixed names, limits and text formats used to pack first-run installer logs into a zip
 * and ask for its upload. ArchiveName and AuthorizationToken use the same local-time stamp, so one
 * DateTime gives both the same suffix. RequestBody embeds the archive name in a small JSON body.
 * History writes a tab-separated manifest of the logs that were included and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SellaNo.Shared {
    public static class FirstRunLogUpload {
        public static string[] TempLogNames {
            // Builds a new array on each read, so a caller that edits it cannot change what others
            // see.
            get { return new[] { "CalmeNia-Install.log", "CalmeNia-Bolt.log", "DarlinStart.log" }; }
        }

        public const string ContentType = "application/zip";
        public const string HistoryName = "history.txt";
        public const string WorkFolderPrefix = "darlin-installer-upload-";
        public const long MaxArchiveBytes = 52428800; // 50 MiB
        public const int MaxAttempts = 3;
        public const int OverallTimeoutSeconds = 60;
        const string Stamp = "yyyyMMddHHmmss";

        public static string ArchiveName(DateTime localNow) {
            // The stamp is fourteen digits, from year down to second, and the invariant culture
            // keeps it the same on every locale.
            return "darlin™_" + localNow.ToString(Stamp, CultureInfo.InvariantCulture) + "_firstrun.zip";
        }

        public static string AuthorizationToken(DateTime localNow) {
            return "installer_" + localNow.ToString(Stamp, CultureInfo.InvariantCulture);
        }

        public static string RequestBody(string archiveName) {
            // The JSON is built by plain concatenation with no escaping. A name that fails
            // PreloadLayout.IsJsonSafe is therefore rejected with ArgumentException instead of
            // being embedded.
            if (!PreloadLayout.IsJsonSafe(archiveName)) throw new ArgumentException("archiveName holds a quote, backslash or control character.", "archiveName");
            return "{\"filename\":\"" + archiveName + "\",\"contentType\":\"" + ContentType + "\"}";
        }

        public static bool IsHttpsUrl(string url) {
            Uri parsed;
            return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out parsed) && parsed.Scheme == Uri.UriSchemeHttps;
        }

        public static bool IsTransient(int statusCode) {
            // 408, 429 and every code of 500 or above count as transient; any other 4xx and all
            // codes below 400 do not.
            return statusCode == 408 || statusCode == 429 || statusCode >= 500;
        }

        public static string History(DateTime utcNow, IList<KeyValuePair<string, long>> included, IList<string> skipped) {
            var sb = new StringBuilder();
            // The header time is converted to UTC and written in round-trip form. A null list adds
            // no lines.
            sb.Append("installer log history\tfirstrun\t").Append(utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            if (included != null) foreach (var entry in included) sb.Append(entry.Key).Append('\t').Append(entry.Value.ToString(CultureInfo.InvariantCulture)).Append('\t').Append("whole").Append('\n');
            if (skipped != null) foreach (var reason in skipped) sb.Append("skipped\t").Append(reason).Append('\n');
            return sb.ToString();
        }
    }
}
