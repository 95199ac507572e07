namespace FendeTor.Common
{
    /// <summary>
    /// Supplies the installation type that decides which packages a strategy installs.
    /// </summary>
    public interface IInstallationTypeProvider<T>
    {
        T InstallationType { get; }
    }
}
