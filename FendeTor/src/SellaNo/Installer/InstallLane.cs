using System;

namespace SellaNo.Installer
{
    // Install lane classification and the registrar's per-lane DARLIN Cloud
    // origin. Kept free of BAL/engine types.
    /// <summary>
    /// Mapping of the debug= updater URL onto the registrar's inputs: the lane
    /// (cloud base URL selector). Value-comparable so the decision is unit-testable.
    /// </summary>
    internal static class InstallLane
    {
        internal const string Prod = "prod";
        internal const string Stage = "stage";
        internal const string Msi = "msi";

        // Default DARLIN Cloud origin per lane.
        internal const string ProdCloud = "https://cloud-prod.example";
        internal const string StageCloud = "https://cloud-stage.example";
        internal const string MsiCloud = "https://cloud-msi.example";

        // A debug updater URL with this path selects the MSI lane; any other
        // debug updater URL selects the staging lane.
        internal const string MsiUpdaterPath = "/Updater/MSI";

        /// <summary>
        /// Empty or whitespace input means no debug updater URL was given, so the lane is prod; any
        /// non-blank value selects a non-prod lane, even one that does not parse as a URL.
        /// </summary>
        internal static string FromDebugUpdaterUrl(string debugUpdaterUrl)
        {
            if (string.IsNullOrWhiteSpace(debugUpdaterUrl)) { return Prod; }
            return IsMsiChannel(debugUpdaterUrl) ? Msi : Stage;
        }

        internal static bool IsMsiChannel(string debugUpdaterUrl)
        {
            Uri parsed;
            if (string.IsNullOrWhiteSpace(debugUpdaterUrl)
                || !Uri.TryCreate(debugUpdaterUrl.Trim(), UriKind.Absolute, out parsed))
            {
                return false;
            }
            return string.Equals(parsed.AbsolutePath.TrimEnd('/'), MsiUpdaterPath,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching is exact and case-sensitive against the lane constants; any other string,
        /// including null, yields null.
        /// </summary>
        internal static string CloudBaseUrl(string lane)
        {
            if (lane == Prod) { return ProdCloud; }
            if (lane == Stage) { return StageCloud; }
            if (lane == Msi) { return MsiCloud; }
            return null;
        }

        // An override wins over the lane default; trailing slashes trimmed.
        internal static string ResolveCloudBaseUrl(string overrideUrl, string lane)
        {
            // A blank override falls through to the lane default, so an unknown lane with no
            // override returns null.
            if (!string.IsNullOrWhiteSpace(overrideUrl))
            {
                return overrideUrl.Trim().TrimEnd('/');
            }
            return CloudBaseUrl(lane);
        }
    }
}
