using System;
using System.IO;

namespace FendeTor.Common
{
    // Progress of one payload download.
    public sealed class Http2DownloadProgressEventArgs : EventArgs
    {
        public string PackageOrContainerId;
        public string PayloadId;
        public long Bytes;
        public long Total;
    }

    public static class Http2DownloadBridge
    {
        /// <summary>
        /// Raised by Report on the caller's thread with a null sender.
        /// </summary>
        public static event EventHandler<Http2DownloadProgressEventArgs> Progress;

        /// <summary>
        /// One fixed folder under the user's temp path, shared by every payload.
        /// </summary>
        public static string DownloadDirectory
            => Path.Combine(Path.GetTempPath(), "SellaNoInstaller", "download");

        // True for absolute http:// and https:// URLs.
        public static bool IsHttpUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        // File name for a payload's download destination: the source URL's last path segment
        // ("avcodec-61.dll") inside the download directory.
        public static string DestinationFor(string downloadSource)
        {
            // new Uri throws on a relative or invalid URL. A URL ending in "/" has no file name,
            // so "payload" is used.
            string name = Path.GetFileName(new Uri(downloadSource).AbsolutePath);
            if (string.IsNullOrEmpty(name)) name = "payload";
            return Path.Combine(DownloadDirectory, name);
        }

        public static void Report(string packageOrContainerId, string payloadId, long bytes, long total)
        {
            // Copied first so an unsubscribe after the null check cannot null the call.
            var h = Progress;
            if (h == null) return;
            h(null, new Http2DownloadProgressEventArgs { PackageOrContainerId = packageOrContainerId, PayloadId = payloadId, Bytes = bytes, Total = total });
        }

        // Cleanup for a failed payload: removes this payload's own destination plus its own ".part" only.
        // A locked/missing file is not an error at this layer.
        public static void DeleteArtifacts(string destinationPath)
        {
            if (string.IsNullOrEmpty(destinationPath)) return;
            foreach (string candidate in new[] { destinationPath, destinationPath + ".part" })
            {
                // Errors are swallowed so one locked file does not stop deleting the other.
                try { if (File.Exists(candidate)) File.Delete(candidate); } catch { }
            }
        }
    }
}
