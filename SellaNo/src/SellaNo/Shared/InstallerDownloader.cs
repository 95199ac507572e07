/*
 * Downloads one file over HTTP with resume and retry, and reports connection details and byte
 * progress through optional callbacks. Download owns the HttpClient and the retry loop. Each pass
 * calls Attempt, which writes into the shared DownloadResult and returns true only once the part
 * file is complete and has been renamed to the destination. Cancellation reaches the request, the
 * read loop and the pause between attempts, and it comes back as a Canceled outcome instead of an
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace SellaNo.Shared {

    public sealed class DownloadResult {
        public DownloadOutcome Outcome;
        public int StatusCode;
        public long BytesTransferred;
        public bool Resumed;
        public int Attempts;
        public long ElapsedMs;
        public string HttpVersion = "";
        /// <summary>
        /// Stays -1 when the response carries no Content-Length.
        /// </summary>
        public long BytesTotal = -1;
        /// <summary>
        /// Empty after success. Otherwise it holds the last failure: "HTTP &lt;code&gt;", an
        /// incomplete-transfer note, the exception type and message, or "canceled".
        /// </summary>
        public string Error = "";
    }

    /// <summary>
    /// Passed to the connected callback once per attempt, after the response headers arrive. A
    /// header field is null when the response lacks that header, and EdgeIp is null when no remote
    /// address was recorded.
    /// </summary>
    public sealed class DownloadConnectionInfo {
        public int Attempt, EdgePort, StatusCode;
        public string EdgeIp, HttpVersion, Via, XCache, EagleId, CacheStatus, XRequestId, XAkamaiRequestId;
        public bool Resumed;
        public long RangeFrom, ContentLength, TtfbMs;
    }

    /// <summary>
    /// Downloads one URL to a destination through "&lt;destination&gt;.part": an existing part is
    /// resumed with a Range request, and started over when the server ignores the range. Up to
    /// MaxAttempts attempts; a client error other than 416 is not retried.
    /// </summary>
    public static class InstallerDownloader {
        public const int MaxAttempts = 3;
        const int RetryDelayMs = 1000;

        public static DownloadResult Download(string url, string destination, Action<DownloadConnectionInfo> connected,
                                              Action<long, long> progress, CancellationToken cancel) {
            var watch = Stopwatch.StartNew();
            var result = new DownloadResult();
            string part = destination + ".part";
            // GetFullPath comes first so that a bare file name still yields a folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            IPEndPoint edge = null;
            // Called with the remote address of each new connection to the URL's service point.
            ServicePointManager.FindServicePoint(new Uri(url)).BindIPEndPointDelegate = (point, remote, retries) => { edge = remote; return null; };
            // The timeout is infinite so that a large body is not cut off by HttpClient's default
            // limit. Ending a stalled transfer is left to the cancellation token.
            using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }) {
                for (int attempt = 1; attempt <= MaxAttempts; attempt++) {
                    result.Attempts = attempt;
                    // Reset on each pass; only a successful Attempt sets Completed.
                    result.Outcome = DownloadOutcome.Failed;
                    try {
                        if (Attempt(client, url, destination, part, attempt, result, watch, () => edge, connected, progress, cancel)) break;
                    } catch (OperationCanceledException) when (cancel.IsCancellationRequested) {
                        result.Outcome = DownloadOutcome.Canceled;
                        result.Error = "canceled";
                        break;
                    } catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is ObjectDisposedException) {
                        // A read aborted by the cancel registration surfaces as one of these.
                        if (cancel.IsCancellationRequested) {
                            result.Outcome = DownloadOutcome.Canceled;
                            result.Error = "canceled";
                            break;
                        }
                        result.Error = ex.GetType().Name + ": " + ex.Message;
                    }
                    // A 4xx other than 416 is final, so a 404 ends after one attempt. A 416 has
                    // already deleted the part, so the retry starts from zero. An attempt that
                    // throws keeps the StatusCode from the previous response.
                    if (result.StatusCode >= 400 && result.StatusCode < 500 && result.StatusCode != 416) break;
                    // WaitOne returns true if cancellation is signaled during the one-second
                    // pause, which ends the loop as canceled. There is no pause after the last
                    // attempt.
                    if (attempt < MaxAttempts && cancel.WaitHandle.WaitOne(RetryDelayMs)) {
                        result.Outcome = DownloadOutcome.Canceled;
                        result.Error = "canceled";
                        break;
                    }
                }
            }
            result.ElapsedMs = watch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// One request; true when the destination is complete.
        /// </summary>
        static bool Attempt(HttpClient client, string url, string destination, string part, int attempt, DownloadResult result,
                            Stopwatch watch, Func<IPEndPoint> edge, Action<DownloadConnectionInfo> connected, Action<long, long> progress, CancellationToken cancel) {
            // The resume offset is the size of any leftover part file.
            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
            long sent = watch.ElapsedMilliseconds;
            using (request)
            using (var response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult())
            using (cancel.Register(response.Dispose)) {
                // A download counts as resumed only when a range was sent and 206 came back. A 200
                // to a range request means the whole body follows, so existing is reset below and
                // the part is rewritten from the start.
                bool resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                long? length = response.Content.Headers.ContentLength;
                result.StatusCode = (int)response.StatusCode;
                result.HttpVersion = response.Version.ToString();
                if (connected != null) connected(new DownloadConnectionInfo {
                    Attempt = attempt, StatusCode = result.StatusCode, HttpVersion = result.HttpVersion,
                    EdgeIp = edge()?.Address.ToString(), EdgePort = request.RequestUri.Port,
                    ContentLength = length ?? -1, RangeFrom = existing, Resumed = resumed, TtfbMs = watch.ElapsedMilliseconds - sent,
                    Via = Header(response, "Via"), XCache = Header(response, "X-Cache"), EagleId = Header(response, "EagleId"),
                    CacheStatus = Header(response, "Cache-Status"), XRequestId = Header(response, "X-Request-Id"),
                    XAkamaiRequestId = Header(response, "X-Akamai-Request-ID")
                });
                if (response.StatusCode == (HttpStatusCode)416) {
                    // The part no longer fits the file on the server: start over next time.
                    File.Delete(part);
                    result.Error = "HTTP 416";
                    return false;
                }
                if (!response.IsSuccessStatusCode) {
                    result.Error = "HTTP " + result.StatusCode;
                    return false;
                }
                if (!resumed) existing = 0;
                result.Resumed |= resumed;
                // A 206 Content-Length covers only the remainder. For example, with 1,000 bytes on
                // disk and a length of 4,000, the total is 5,000.
                long total = length.HasValue ? existing + length.Value : -1;
                result.BytesTotal = total;
                long done = existing;
                using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                        // Checking right after each read stops a cancel that arrives mid-transfer
                        // from writing more data.
                        cancel.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        done += read;
                        result.BytesTransferred += read;
                        if (progress != null) progress(done, total);
                    }
                }
                cancel.ThrowIfCancellationRequested();
                // With no Content-Length the total is -1, so any normal end of the stream counts
                // as complete.
                if (total >= 0 && done != total) {
                    // The next attempt resumes from what arrived.
                    result.Error = "incomplete transfer: " + done + " of " + total + " bytes";
                    return false;
                }
                // Any existing destination is replaced. The part keeps its name until this point,
                // so an interrupted transfer can still resume from it.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(part, destination);
                result.Outcome = DownloadOutcome.Completed;
                result.Error = "";
                return true;
            }
        }

        static string Header(HttpResponseMessage response, string name) {
            var values = response.Headers.TryGetValues(name, out var found) ? found : null;
            return values == null ? null : string.Join(", ", values);
        }
    }
}
