/*
 * Exercises the rules of PackageInstallationStrategyBase on one package. The package starts out
 * passing every rule: both architectures, the Client type that ClientProvider reports, and a
 * predicate that accepts "accepted". Each row breaks exactly one rule and checks the RequestState
 * that PlanPackage returns. The rows show that an unlisted installation type blocks Install and
 * Repair, but Uninstall still requests Absent and Layout still requests Cache.
 */
using System;
using FendeTor.Common;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace FendeTor.Tests
{
    public class PackagePlanningTests
    {
        [Theory]
        [InlineData("predicate refuses the parameter", LaunchAction.Install, RequestState.None)]
        [InlineData("installation type not listed", LaunchAction.Install, RequestState.None)]
        [InlineData("architecture not the OS's", LaunchAction.Install, RequestState.None)]
        [InlineData("installation type not listed", LaunchAction.Repair, RequestState.None)]
        [InlineData("not repairable", LaunchAction.Repair, RequestState.None)]
        [InlineData("not removable", LaunchAction.Uninstall, RequestState.None)]
        [InlineData("installation type not listed", LaunchAction.Uninstall, RequestState.Absent)]
        [InlineData("not acquired during layout", LaunchAction.Layout, RequestState.None)]
        [InlineData("installation type not listed", LaunchAction.Layout, RequestState.Cache)]
        public void PackageRulesDecideTheRequestedState(string rule, LaunchAction action, RequestState expected)
        {
            string parameter = "accepted";
            var package = new Package<string, InstallationType>
            {
                PackageId = "P",
                Architectures = Architecture.X86 | Architecture.X64,
                InstallationTypes = new[] { InstallationType.Client },
                AdditionalPredicate = p => p == "accepted"
            };
            // Each case breaks a single rule. A rule string not listed here leaves the package
            // unchanged.
            switch (rule)
            {
                case "predicate refuses the parameter": parameter = "refused"; break;
                case "installation type not listed": package.InstallationTypes = new[] { InstallationType.MasterServer }; break;
                // Picks the architecture the running OS is not, so the row fails the same way on
                // 32-bit and 64-bit systems.
                case "architecture not the OS's": package.Architectures = Environment.Is64BitOperatingSystem ? Architecture.X86 : Architecture.X64; break;
                case "not repairable": package.IsRepairable = false; break;
                case "not removable": package.IsRemovable = false; break;
                case "not acquired during layout": package.AcquireDuringLayout = false; break;
            }
            Assert.Equal(expected, new Strategy(package, parameter).PlanPackage(action, "P"));
        }

        /// <summary>
        /// Fixes the current installation type as Client, so listing only MasterServer excludes the
        /// package.
        /// </summary>
        private sealed class ClientProvider : IInstallationTypeProvider<InstallationType>
        {
            public InstallationType InstallationType => InstallationType.Client;
        }

        private sealed class Strategy : PackageInstallationStrategyBase<string, InstallationType>
        {
            /// <summary>
            /// The base receives the package list, the parameter passed to AdditionalPredicate, and
            /// the type provider.
            /// </summary>
            public Strategy(Package<string, InstallationType> package, string parameter)
                : base(new[] { package }, parameter, new ClientProvider())
            {
            }
        }
    }
}
