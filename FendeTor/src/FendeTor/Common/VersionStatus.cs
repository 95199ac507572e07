/*
 * Result of comparing installed and current versions, with None as the zero default.
 */
namespace FendeTor.Common
{
    public enum VersionStatus
    {
        None,
        OlderInstalled,
        Current,
        NewerAlreadyInstalled
    }
}
