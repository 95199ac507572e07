/*
 * Installation outcome codes; Unknown is value 0, so a default InstallationResult is Unknown.
 */
namespace FendeTor.Common
{
    public enum InstallationResult
    {
        Unknown,
        Success,
        SuccessRestartRequired,
        Canceled,
        Error
    }
}
