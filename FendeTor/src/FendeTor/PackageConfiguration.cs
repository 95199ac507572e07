using FendeTor.Common;

namespace FendeTor
{
    /// <summary>
    /// The packages of the bundle's chain, by their Burn package ids; they are x64 only and belong
    /// to every installation type.
    /// </summary>
    internal static class PackageConfiguration
    {
        public static Package<PackageCombinationConfiguration, InstallationType>[] PackageList { get; } =
        {
            new Package<PackageCombinationConfiguration, InstallationType>
            {
                PackageId = "Backend",
                DisplayName = i18n.PackageConfiguration_PackageList_Backend_msi,
                Architectures = Architecture.X64,
                InstallationTypes = new[] { InstallationType.MasterServer, InstallationType.SlaveServer, InstallationType.Client }
            },
            new Package<PackageCombinationConfiguration, InstallationType>
            {
                PackageId = "BackendDB",
                DisplayName = "BackendDB",
                Architectures = Architecture.X64,
                InstallationTypes = new[] { InstallationType.MasterServer, InstallationType.SlaveServer, InstallationType.Client }
            }
        };
    }
}
