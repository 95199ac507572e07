using System.Net;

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
        /// -1 means the total size is not known.
        /// </summary>
        public long BytesTotal = -1;
        public string Error = "";
    }

    public sealed class DownloadConnectionInfo {
        public int Attempt, EdgePort, StatusCode;
        public string EdgeIp, HttpVersion, Via, XCache, EagleId, CacheStatus, XRequestId, XAkamaiRequestId;
        public bool Resumed;
        public long RangeFrom, ContentLength, TtfbMs;
    }
}
