/*
 * Turns download progress into JSON-line telemetry for the start, periodic speed and end of a
 * download. Each event first gets the shared head fields from Head and then its own fields in a
 * fixed order, and the whole list is handed to JsonLine.Object. InstallRunId and UserId are static
 * state that every event reads when it is built, so values assigned before an event appear in it
 * and unset ones come out as empty strings. EdgeVendor classifies the CDN from response headers,
 * and SpeedLogName maps the main log name to the speed-log sidecar name and to its ZIP entry name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SellaNo.Installer
{
    /// <summary>
    /// Plain carrier that the caller fills in and Start reads field by field. Null strings are
    /// written through as they are, except that a null ResolvedIps becomes an empty array and the
    /// message shows "?" for a missing version, IP or X-Cache.
    /// </summary>
    sealed class DownloadStartInfo
    {
        internal string Version, SessionLog, DownloadId;
        internal int Attempt;
        internal string PayloadId, PackageId, Url, Host;
        internal string[] ResolvedIps;
        internal string EdgeIp;
        internal int EdgePort;
        internal string HttpVersion;
        internal int HttpCode;
        internal bool Resumed;
        internal long RangeFrom, ContentLength, TtfbMs;
        internal string Via, EdgeRegion, L2Region, XCache, EagleId, EdgeVendor;
        internal string CacheStatus, XRequestId, XAkamaiRequestId;
        internal string UserRegionCode, RegionSource, TimeZone, Locale;
    }

    /// <summary>
    /// edge_vendor: Akamai is recognized by its request-id header or an
    /// akamaitechnologies.com X-Cache value; Aliyun by a Via header or EagleId.
    /// unknown = neither signal present.
    /// </summary>
    static class EdgeVendor
    {
        internal const string Akamai = "akamai";
        internal const string Aliyun = "aliyun";
        internal const string Unknown = "unknown";

        /// <summary>
        /// Checks run in a fixed order: the Akamai request-id header, then an X-Cache value
        /// containing akamaitechnologies.com, then Via or EagleId for Aliyun. Empty strings count
        /// as absent. For example, a response with both a Via header and an Akamai X-Cache value
        /// resolves to akamai, because the X-Cache check comes first.
        /// </summary>
        internal static string Resolve(string via, string xCache, string eagleId, string xAkamaiRequestId)
        {
            if (!string.IsNullOrEmpty(xAkamaiRequestId)) return Akamai;        // Akamai-only header
            if (!string.IsNullOrEmpty(xCache) &&
                xCache.IndexOf("akamaitechnologies.com", StringComparison.OrdinalIgnoreCase) >= 0)
                return Akamai;                                                 // X-Cache hostname
            if (!string.IsNullOrEmpty(via) || !string.IsNullOrEmpty(eagleId)) return Aliyun;
            return Unknown;
        }
    }

    /// <summary>
    /// JSON lines for download_start, download_speed and download_end events,
    /// with a fixed field order.
    /// </summary>
    static class DownloadTelemetryEvents
    {
        internal const string Service = "installer";
        /// <summary>
        /// Volatile, so a value written on one thread is seen by events built on another. Head
        /// still replaces null with "".
        /// </summary>
        internal static volatile string InstallRunId = "";
        internal static volatile string UserId = "";

        /// <summary>
        /// A list rather than a dictionary, so keys keep the order they were added in and the JSON
        /// field order stays stable. Nothing prevents duplicate keys. Each call draws a new UUIDv7
        /// event_id, so no two lines share an id.
        /// </summary>
        static List<KeyValuePair<string, object>> Head(string evt, string severity, DateTime now,
            string message, string version, string sessionLog, string downloadId)
        {
            return new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("event", evt),
                new KeyValuePair<string, object>("service", Service),
                new KeyValuePair<string, object>("severity", severity),
                new KeyValuePair<string, object>("ts", TelemetryClock.Iso8601Local(now)),
                new KeyValuePair<string, object>("message", message),
                new KeyValuePair<string, object>("version", version),
                new KeyValuePair<string, object>("event_id", Uuid7.New()),
                new KeyValuePair<string, object>("download_id", downloadId),
                new KeyValuePair<string, object>("session_log", sessionLog),
                new KeyValuePair<string, object>("install_run_id", InstallRunId ?? ""),
                new KeyValuePair<string, object>("user_id", UserId ?? ""),
            };
        }

        static void Add(List<KeyValuePair<string, object>> f, string key, object value) { f.Add(new KeyValuePair<string, object>(key, value)); }

        internal static string Start(DownloadStartInfo i, DateTime now)
        {
            string message = FileNameOf(i.Url) + " connected over HTTP/" +
                (string.IsNullOrEmpty(i.HttpVersion) ? "?" : i.HttpVersion) + " to " +
                (i.EdgeIp ?? "?") + " (" + (i.EdgeRegion != null ? "edge " + i.EdgeRegion : (i.EdgeVendor ?? "edge ?")) + ", X-Cache " +
                (string.IsNullOrEmpty(i.XCache) ? "?" : i.XCache.Split(' ')[0]) + ") in " +
                i.TtfbMs + " ms" + (i.Resumed ? ", resuming at byte " + i.RangeFrom : "");
            var f = Head("download_start", "INFO", now, message,
                i.Version, i.SessionLog, i.DownloadId);
            Add(f, "attempt", i.Attempt);
            Add(f, "payload_id", i.PayloadId);
            Add(f, "package_id", i.PackageId);
            Add(f, "url", i.Url);
            Add(f, "host", i.Host);
            // A null array is written as an empty one, so resolved_ips is always a JSON list.
            Add(f, "resolved_ips", i.ResolvedIps ?? new string[0]);
            Add(f, "edge_ip", i.EdgeIp);
            Add(f, "edge_port", i.EdgePort);
            Add(f, "http_version", i.HttpVersion);
            Add(f, "http_code", i.HttpCode);
            Add(f, "resumed", i.Resumed);
            Add(f, "range_from", i.RangeFrom);
            Add(f, "content_length", i.ContentLength);
            Add(f, "ttfb_ms", i.TtfbMs);
            Add(f, "via", i.Via);
            Add(f, "edge_region", i.EdgeRegion);
            Add(f, "l2_region", i.L2Region);
            Add(f, "x_cache", i.XCache);
            Add(f, "eagle_id", i.EagleId);
            Add(f, "edge_vendor", i.EdgeVendor);
            Add(f, "cache_status", i.CacheStatus);
            Add(f, "x_request_id", i.XRequestId);
            Add(f, "x_akamai_request_id", i.XAkamaiRequestId);
            Add(f, "user_region", i.UserRegionCode);
            Add(f, "region_source", i.RegionSource);
            Add(f, "timezone", i.TimeZone);
            Add(f, "locale", i.Locale);
            return JsonLine.Object(f);
        }

        internal static string Speed(string version, string sessionLog, string downloadId,
            SpeedSample s, DateTime now)
        {
            // Invariant culture keeps a dot as the decimal separator. For example, BytesPerSec
            // 5242880 and ElapsedS 10.4 print as "5.00 MB/s after 10 s".
            string message = "download at " + (s.BytesPerSec / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) +
                " MB/s after " + s.ElapsedS.ToString("0", CultureInfo.InvariantCulture) +
                " s (" + s.Bytes + " of " + s.BytesTotal + " bytes)";
            var f = Head("download_speed", "DEBUG", now, message,
                version, sessionLog, downloadId);
            Add(f, "attempt", s.Attempt);
            Add(f, "elapsed_s", s.ElapsedS);
            Add(f, "bytes", s.Bytes);
            Add(f, "bytes_total", s.BytesTotal);
            Add(f, "bytes_per_sec", s.BytesPerSec);
            Add(f, "bytes_per_sec_avg", s.BytesPerSecAvg);
            return JsonLine.Object(f);
        }

        internal static string End(string version, string sessionLog, string downloadId,
            string outcome, int httpCode, long bytes, long bytesTotal, double durationS,
            int attempts, bool resumed, string error, int samples, DateTime now)
        {
            // Only "completed" is INFO and only "canceled" is WARN. Every other outcome, null
            // included, is ERROR.
            string severity = outcome == "completed" ? "INFO" :
                (outcome == "canceled" ? "WARN" : "ERROR");
            // A zero or negative duration yields 0 rather than Infinity or NaN. For example,
            // 10485760 bytes in 4.0 s is 2621440 B/s, shown as "2.50 MB/s".
            double bps = durationS > 0 ? bytes / durationS : 0.0;
            string message = "download " + outcome + ": " + bytes + " bytes in " +
                durationS.ToString("0.0", CultureInfo.InvariantCulture) + " s (" +
                (bps / (1024.0 * 1024.0)).ToString("0.00", CultureInfo.InvariantCulture) +
                " MB/s, " + attempts + " attempt(s))" + (string.IsNullOrEmpty(error) ? "" : ": " + error);
            var f = Head("download_end", severity, now, message,
                version, sessionLog, downloadId);
            Add(f, "outcome", outcome);
            Add(f, "http_code", httpCode);
            Add(f, "bytes", bytes);
            Add(f, "bytes_total", bytesTotal);
            Add(f, "duration_s", durationS);
            Add(f, "bytes_per_sec", bps);
            Add(f, "attempts", attempts);
            Add(f, "resumed", resumed);
            // An empty error string is written as JSON null, not as "".
            Add(f, "error", string.IsNullOrEmpty(error) ? null : error);
            Add(f, "samples", samples);
            return JsonLine.Object(f);
        }

        /// <summary>
        /// A relative or unparseable URL makes the Uri constructor throw, and the raw string is
        /// returned instead. A null URL also throws and yields "?".
        /// </summary>
        static string FileNameOf(string url)
        {
            try { return Path.GetFileName(new Uri(url).AbsolutePath); }
            catch { return url ?? "?"; }
        }
    }

    /// <summary>
    /// ZIP entry installer_download_speed.jsonl is the stable stem; the on-disk
    /// separate-mode file carries the main log's timestamp
    /// (darlin™_[timestamp]_download_speed.jsonl) and travels under that fixed stem.
    /// </summary>
    static class SpeedLogName
    {
        internal const string ZipEntry = "installer_download_speed.jsonl";
        /// <summary>
        /// The stamp must be exactly 14 digits, and the whole name has to match from start to end.
        /// </summary>
        internal static readonly Regex Pattern = new Regex(
            @"^darlin™_(\d{14})_download_speed\.jsonl$",
            RegexOptions.CultureInvariant);
        static readonly Regex MainLog = new Regex(
            @"^darlin™_(\d{14})\.log$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// A main log named "darlin™_" plus 14 digits plus ".log" yields "darlin™_" plus the same
        /// digits plus "_download_speed.jsonl". A null or non-matching name falls back to the
        /// canonical ZipEntry name.
        /// </summary>
        internal static string ForMainLog(string mainLogFileName)
        {
            var m = mainLogFileName == null ? null : MainLog.Match(mainLogFileName);
            return m != null && m.Success ? "darlin™_" + m.Groups[1].Value + "_download_speed.jsonl" : ZipEntry;
        }

        /// <summary>Timestamp identity of a separate-mode sidecar; null = canonical ZIP stem.</summary>
        internal static string StampOf(string speedFileName)
        {
            // Returns null for any name that does not match, including the canonical ZipEntry name
            // itself.
            var m = speedFileName == null ? null : Pattern.Match(speedFileName);
            return m != null && m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Retained previous-attempt evidence must not share the canonical stem,
        /// so a stamped file gets its own ZIP entry name.
        /// </summary>
        internal static string ZipEntryForHistory(string speedFileName)
        {
            // A stamped sidecar becomes installer_download_speed_ followed by its 14 digits and
            // .jsonl, so it cannot collide with the canonical entry. An unstamped name maps to the
            // canonical entry.
            string stamp = StampOf(speedFileName);
            return stamp == null ? ZipEntry : ("installer_download_speed_" + stamp + ".jsonl");
        }
    }
}
