/*
 * Plans package installation by passing the shared package list and one configuration object to
 * the base strategy. The base strategy uses that object both as the configuration and as the
 * installation type provider. MSI features of the "Backend" package are planned for local install.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using FendeTor.Common;

namespace FendeTor
{
    public class PackageInstallationStrategy : PackageInstallationStrategyBase<PackageCombinationConfiguration, InstallationType>
    {
        public PackageCombinationConfiguration PackageCombinationConfiguration { get; }

        /// <summary>
        /// One instance fills both base parameters because it implements both roles, and it is also
        /// exposed here for callers.
        /// </summary>
        public PackageInstallationStrategy(PackageCombinationConfiguration packageCombinationConfiguration)
            : base(PackageConfiguration.PackageList, packageCombinationConfiguration, packageCombinationConfiguration)
        {
            PackageCombinationConfiguration = packageCombinationConfiguration;
        }

        public override FeatureState? PlanMsiFeature(LaunchAction launchAction, string packageId, string featureId)
        {
            // The "Backend" package always gets Local for each feature, whatever the launch
            // action. Every other package gets null, so this method sets no state for it.
            if (packageId == "Backend") return FeatureState.Local;
            return null;
        }

        public override void DetectAdditionalInformation()
        {

        }

    }
}
