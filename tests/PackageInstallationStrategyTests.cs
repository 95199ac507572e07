/*
 * Pins how the production PackageInstallationStrategy plans the "Backend" package for each
 * LaunchAction, how it plans that package's features, and how it names packages. A null result
 * means the strategy requests no state. Unknown ids get null from planning and are returned
 * unchanged as names.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace FendeTor.Tests
{
    /// <summary>
    /// The strategy as WizardViewModel makes it; PackageCombinationConfiguration loads under Mono
    /// because the null WixBootstrapper argument never loads that WPF-bound type.
    /// </summary>
    public class PackageInstallationStrategyTests
    {
        private readonly PackageInstallationStrategy _strategy = new PackageInstallationStrategy(new PackageCombinationConfiguration(null));

        /// <summary>
        /// Install, Modify and UpdateReplace all request Present. Layout requests Cache like Cache
        /// itself, and Help gets no state at all.
        /// </summary>
        [Theory]
        [InlineData(LaunchAction.Install, RequestState.Present)]
        [InlineData(LaunchAction.Modify, RequestState.Present)]
        [InlineData(LaunchAction.UpdateReplace, RequestState.Present)]
        [InlineData(LaunchAction.Repair, RequestState.Repair)]
        [InlineData(LaunchAction.Cache, RequestState.Cache)]
        [InlineData(LaunchAction.Uninstall, RequestState.Absent)]
        [InlineData(LaunchAction.Layout, RequestState.Cache)]
        [InlineData(LaunchAction.Help, null)]
        public void BackendIsPlannedForEachLaunchAction(LaunchAction action, RequestState? expected)
        {
            Assert.Equal(expected, _strategy.PlanPackage(action, "Backend"));
        }

        [Fact]
        public void AnUnknownPackageIsLeftToBurn()
        {
            Assert.Null(_strategy.PlanPackage(LaunchAction.Install, "Unknown"));
        }

        [Fact]
        public void OnlyBackendFeaturesArePlannedLocal()
        {
            Assert.Equal(FeatureState.Local, _strategy.PlanMsiFeature(LaunchAction.Install, "Backend", "Main"));
            // A feature of "BackendDB" is not planned. Only "Backend" gets Local.
            Assert.Null(_strategy.PlanMsiFeature(LaunchAction.Install, "BackendDB", "Main"));
        }

        [Fact]
        public void PackageNameIsTheDisplayNameOrTheId()
        {
            // A known id maps to its resource display name, and an unknown id is returned as
            // given.
            Assert.Equal(i18n.PackageConfiguration_PackageList_Backend_msi, _strategy.GetPackageNameFromId("Backend"));
            Assert.Equal("Unknown", _strategy.GetPackageNameFromId("Unknown"));
        }
    }
}
