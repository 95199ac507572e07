namespace SellaNo.Installer
{
    /// <summary>
    /// Uninstall failure semantics, isolated from the native MSI return path so
    /// the failure-to-outcome mapping is unit-testable.
    /// </summary>
    internal static class UninstallOutcome
    {
        internal const int ElevationCancelledError = 1223; // ERROR_CANCELLED

        internal static UninstallOutcomeKind Classify(bool helperCompleted, bool elevationDeclined, bool registrationRemains)
        {
            // Declining elevation takes precedence over both other flags, so a declined prompt is
            // never shown as Completed or Incomplete.
            if (elevationDeclined) return UninstallOutcomeKind.ElevationDeclined;
            // Success needs both a finished helper and no remaining registration; anything else is
            // Incomplete.
            return helperCompleted && !registrationRemains ? UninstallOutcomeKind.Completed : UninstallOutcomeKind.Incomplete;
        }

        // Codes: 0 = completed, 1602 = user cancelled (declined elevation),
        // 1603 = incomplete.
        internal static int ExitCode(UninstallOutcomeKind kind)
        {
            switch (kind)
            {
                case UninstallOutcomeKind.Completed: return 0;
                case UninstallOutcomeKind.ElevationDeclined: return 1602;
                default: return 1603;
            }
        }

        // The user scope counts as clean only when the helper completed.
        internal static bool CleanUserScope(bool helperCompleted) { return helperCompleted; }

        // Finish-page presentations for a bundle-side uninstall: leftover-only
        // data, a declined UAC prompt (a cancellation, never a false "Complete"),
        // and residual registration as the Incomplete page.
        internal static string WelcomeTitleKey(bool leftoverOnly) { return leftoverOnly ? "WelcomePage_Leftover_Title" : "WelcomePage_Uninstall_Title"; }
        /// <summary>
        /// A null body key means the page has no body text.
        /// </summary>
        internal static string WelcomeBodyKey(bool leftoverOnly) { return leftoverOnly ? "WelcomePage_LeftoverText" : null; }
        internal static string FinishTitleKey(UninstallOutcomeKind kind, bool leftoverOnly)
        {
            switch (kind)
            {
                // Only Completed looks at leftoverOnly; the declined and incomplete pages are the
                // same either way.
                case UninstallOutcomeKind.Completed: return leftoverOnly ? "FinishPage_Leftover_Title" : "FinishPage_Uninstall_Title";
                case UninstallOutcomeKind.ElevationDeclined: return "FinishPage_Uninstall_Declined_Title";
                default: return "FinishPage_Uninstall_Incomplete_Title";
            }
        }
        internal static string FinishBodyKey(UninstallOutcomeKind kind, bool leftoverOnly)
        {
            switch (kind)
            {
                // A normal completed uninstall has no body text; only the leftover case gets one.
                case UninstallOutcomeKind.Completed: return leftoverOnly ? "FinishPage_Leftover_Body" : null;
                case UninstallOutcomeKind.ElevationDeclined: return "FinishPage_Uninstall_Declined_Body";
                default: return "FinishPage_Uninstall_Incomplete_Body";
            }
        }
    }
}
