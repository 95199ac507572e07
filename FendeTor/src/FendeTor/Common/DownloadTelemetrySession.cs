/*
 * Callers report one payload download to this session in three kinds of call. Connected runs once
 * per attempt when a response arrives, Progress runs as bytes arrive, and Finished runs at the
 * end. Each call runs its Core method inside a catch-all, so any exception turns the session off
 * through Disable and reaches the download only as a single warning. Progress writes a line only
 * when the sampler returns a sample. Write opens, appends, flushes and closes the file for every
 * line. ElapsedMs, ResolveHost and CreateDirectory are settable so the clock, DNS lookup and
 * folder creation can be replaced.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SellaNo.Installer;
using SellaNo.Shared;

namespace FendeTor.Common
{
    // Turns the connection, progress samples and result of one payload download into NDJSON
    // telemetry lines appended to a speed log beside the main log. One session per payload,
    // covering every attempt. Any failure disables further writes from this session only.
    internal sealed class DownloadTelemetrySession
    {
        readonly string path;
        readonly string sessionLog;
        readonly string version;
        /// <summary>
        /// Generated once per session, so the start, speed and end lines of every attempt carry the
        /// same id.
        /// </summary>
        readonly string downloadId = Uuid7.New();
        readonly SpeedSampler sampler = new SpeedSampler(10000);
        readonly Stopwatch watch = Stopwatch.StartNew();
        readonly string payloadId;
        readonly string packageId;
        readonly string url;
        readonly Action<string> warn;
        /// <summary>
        /// Set from the latest connection info and stamped on each speed sample; stays 0 until a
        /// connection is reported.
        /// </summary>
        int attempt;
        /// <summary>
        /// Once true it is never cleared. It is already true at construction when no speed path is
        /// given.
        /// </summary>
        bool disabled;

        /// <summary>
        /// Defaults to the session stopwatch, which starts at construction. It drives the sampler's
        /// timing and the end event's fallback duration.
        /// </summary>
        internal Func<long> ElapsedMs;
        /// <summary>
        /// SafeResolve turns a null result or an exception from this delegate into an empty array.
        /// </summary>
        internal Func<string, string[]> ResolveHost = DefaultResolve;

        /// <summary>
        /// When true, Write creates the log's folder before every append.
        /// </summary>
        internal bool CreateDirectory = true;

        internal DownloadTelemetrySession(string speedFilePath, string sessionLog, string version, string payloadId, string packageId, string url, Action<string> warn)
        {
            path = speedFilePath; this.sessionLog = sessionLog ?? ""; this.version = version ?? "0.0.0.0";
            this.payloadId = payloadId ?? ""; this.packageId = packageId ?? ""; this.url = url ?? "";
            // A null callback becomes a no-op, so Disable can call it without a check.
            this.warn = warn ?? (_ => { });
            ElapsedMs = () => watch.ElapsedMilliseconds;
            // An empty or null path disables the session from the start, and Write then never
            // touches the disk.
            disabled = string.IsNullOrEmpty(speedFilePath);
        }

        // Given the main log's path, returns the sibling speed log's path; null for a null/blank input.
        internal static string SpeedFilePathFor(string mainLogPath)
        {
            // When the main log is a bare file name, dir is empty, so the result is the speed
            // log's name alone.
            if (string.IsNullOrWhiteSpace(mainLogPath)) return null;
            string dir = Path.GetDirectoryName(mainLogPath);
            string name = SpeedLogName.ForMainLog(Path.GetFileName(mainLogPath));
            return string.IsNullOrEmpty(dir) ? name : Path.Combine(dir, name);
        }

        internal void Connected(DownloadConnectionInfo info)
        {
            // Each public entry catches every exception. The reason prefix (start, speed, end)
            // records which event failed.
            try { ConnectedCore(info); } catch (Exception ex) { Disable("start event failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        internal void Progress(long bytes, long total)
        {
            try { ProgressCore(bytes, total); } catch (Exception ex) { Disable("speed event failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        internal void Finished(DownloadResult result)
        {
            try { FinishedCore(result); } catch (Exception ex) { Disable("end event failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        void Disable(string reason)
        {
            // Keeps the warning to one per session even when several events fail.
            if (disabled) return;
            disabled = true;
            // Exceptions from the warn callback are swallowed so Disable itself never throws.
            try { warn("Download telemetry disabled for this payload: " + reason); } catch { /* warn is already best-effort */ }
        }

        void ConnectedCore(DownloadConnectionInfo info)
        {
            // A null info leaves the attempt number unchanged and writes nothing.
            if (info == null) return;
            attempt = info.Attempt;
            string host = HostOf(url);
            ViaRegions via = ViaHeader.Parse(info.Via);
            string isoCountryCode = null, timeZoneId = null, locale = null;
            // Each environment read has its own try, so one failure leaves only that value null.
            // UserRegion.Resolve then receives it as null.
            try { isoCountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName; } catch { /* unavailable reads as absent */ }
            try { timeZoneId = TimeZoneInfo.Local.Id; } catch { /* unavailable reads as absent */ }
            try { locale = CultureInfo.CurrentUICulture.Name; } catch { /* unavailable reads as absent */ }
            UserRegionResult region = UserRegion.Resolve(isoCountryCode, timeZoneId);
            DownloadStartInfo startInfo = new DownloadStartInfo
            {
                Version = version, SessionLog = sessionLog, DownloadId = downloadId,
                Attempt = info.Attempt, PayloadId = payloadId, PackageId = packageId,
                Url = url, Host = host, ResolvedIps = SafeResolve(host),
                EdgeIp = info.EdgeIp, EdgePort = info.EdgePort, HttpVersion = info.HttpVersion,
                HttpCode = info.StatusCode, Resumed = info.Resumed, RangeFrom = info.RangeFrom,
                ContentLength = info.ContentLength, TtfbMs = info.TtfbMs,
                Via = info.Via, EdgeRegion = via.EdgeRegion, L2Region = via.L2Region,
                XCache = info.XCache, EagleId = info.EagleId,
                EdgeVendor = EdgeVendor.Resolve(info.Via, info.XCache, info.EagleId, info.XAkamaiRequestId),
                CacheStatus = info.CacheStatus, XRequestId = info.XRequestId, XAkamaiRequestId = info.XAkamaiRequestId,
                UserRegionCode = region.Region, RegionSource = region.Source,
                TimeZone = timeZoneId, Locale = locale,
            };
            Write(DownloadTelemetryEvents.Start(startInfo, DateTime.Now));
        }

        void ProgressCore(long bytes, long total)
        {
            // Returns before feeding the sampler, so a disabled session stops accumulating
            // samples.
            if (disabled) return;
            // Feed returns null when no sample is due, and only a non-null sample produces a speed
            // line.
            SpeedSample sample = sampler.Feed(attempt, ElapsedMs(), bytes, total);
            if (sample != null) Write(DownloadTelemetryEvents.Speed(version, sessionLog, downloadId, sample, DateTime.Now));
        }

        void FinishedCore(DownloadResult result)
        {
            if (result == null) return;
            // Any outcome other than Completed or Canceled is logged as "failed".
            string outcome = result.Outcome == DownloadOutcome.Completed ? "completed"
                : result.Outcome == DownloadOutcome.Canceled ? "canceled" : "failed";
            // Prefers the result's own duration when positive. For example, 2500 ms gives 2.5 s,
            // while 0 falls back to the session clock, such as 3200 ms giving 3.2 s.
            double elapsedSeconds = (result.ElapsedMs > 0 ? result.ElapsedMs : ElapsedMs()) / 1000.0;
            Write(DownloadTelemetryEvents.End(version, sessionLog, downloadId, outcome, result.StatusCode,
                result.BytesTransferred, result.BytesTotal, elapsedSeconds, result.Attempts, result.Resumed,
                result.Error, sampler.Count, DateTime.Now));
        }

        void Write(string line)
        {
            if (disabled) return;
            try
            {
                if (CreateDirectory)
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                }
                // Append mode with FileShare.ReadWrite lets other handles keep reading or writing
                // the same log between lines.
                using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // A BOM-less encoding keeps appended lines free of a byte-order mark. The "\n"
                    // ends each record as one NDJSON line.
                    byte[] data = new UTF8Encoding(false).GetBytes(line + "\n");
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
            }
            catch (Exception ex) { Disable("cannot write " + path + " (" + ex.GetType().Name + ": " + ex.Message + ")"); }
        }

        string[] SafeResolve(string host)
        {
            // An empty host skips the resolver and yields an empty array.
            try { return string.IsNullOrEmpty(host) ? new string[0] : (ResolveHost(host) ?? new string[0]); }
            catch { return new string[0]; }
        }

        static string[] DefaultResolve(string host)
        {
            // Returns every address the lookup gives, as text. Its exceptions are left to
            // SafeResolve.
            return Dns.GetHostAddresses(host).Select(a => a.ToString()).ToArray();
        }

        /// <summary>
        /// An invalid or relative URL yields an empty host, so no DNS lookup is attempted.
        /// </summary>
        static string HostOf(string url) { try { return new Uri(url).Host; } catch { return ""; } }
    }
}
