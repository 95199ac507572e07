/*
 * Contract that, for a launch action, yields nullable MSI feature and package request states, runs
 * extra detection, and maps package ids to names.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Common
{
    public interface IPackageInstallationStrategy
    {
        FeatureState? PlanMsiFeature(LaunchAction launchAction, string packageId, string featureId);

        RequestState? PlanPackage(LaunchAction launchAction, string packageId);

        void DetectAdditionalInformation();

        string GetPackageNameFromId(string packageId);
    }
}
