/*
 * Three download results; Completed is value 0 and thus the default.
 */
namespace SellaNo.Shared
{
    public enum DownloadOutcome
    {
        Completed,
        Canceled,
        Failed
    }
}
