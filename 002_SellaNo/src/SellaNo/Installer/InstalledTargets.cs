namespace SellaNo.Installer
{
    /// <summary>
    /// Which kind of installation was detected; Unconfirmed means detection could not decide.
    /// </summary>
    internal enum InstalledTargets
    {
        None,
        Bundle,
        MsiOnly,
        Unconfirmed
    }
}
