/*
 * Plain fields carrying a Windows build check's outcome; no logic fills them here.
 */
namespace SellaNo.Shared {

    public sealed class WindowsBuildVerdict {
        public int Build;
        public bool BuildKnown;
        public bool Supported;
        public bool SkipRequested;
        public bool Allowed;
        public string LogLine = "";
    }
}
