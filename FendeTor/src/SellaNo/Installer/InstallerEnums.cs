/*
 * Internal enums for uninstall outcomes, resume gate decisions and installed targets; uninstall
 * outcomes pin values 0 to 2.
 */
namespace SellaNo.Installer;

internal enum UninstallOutcomeKind
{
    Completed = 0,
    ElevationDeclined = 1,
    Incomplete = 2,
}

internal enum ResumeGateDecision
{
    Continue,

    BlockedButRunOnceAbsent,

    BlockedAndRemove,
}

internal enum InstalledTargets
{
    None,
    Bundle,
    MsiOnly,
    Unconfirmed,
}
