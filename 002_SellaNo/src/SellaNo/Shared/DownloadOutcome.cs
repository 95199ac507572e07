namespace SellaNo.Shared
{
    /// <summary>Result of a download.</summary>
    public enum DownloadOutcome
    {
        /// <summary>Everything has been written.</summary>
        Completed,
        /// <summary>Aborted by the user.</summary>
        Canceled,
        /// <summary>Network/IO error.</summary>
        Failed
    }
}
