/*
 * Decides, for each Burn package, what the engine should do with it, based on the launch action
 * and the package's metadata. PlanPackage finds the package by id and switches on the action. For
 * the install-type actions, repair and cache it asks IsWanted. IsWanted combines the provider's
 * current installation type, the OS bitness and the package's own predicate applied to the
 * strategy parameter. Uninstall and layout use only the package's own flags. The installation type
 * is read from the provider on every call, so a change before planning takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Common
{
    /// <summary>
    /// Plans each known package from its metadata; an unknown package, and the Help and Unknown
    /// actions, return null so Burn keeps its default.
    /// </summary>
    public abstract class PackageInstallationStrategyBase<TParam, TInstallationType> : IPackageInstallationStrategy
    {
        /// <summary>
        /// Computed once per closed generic type from the OS bitness, not from the bitness of this
        /// process.
        /// </summary>
        private static readonly Architecture OsArchitecture = Environment.Is64BitOperatingSystem ? Architecture.X64 : Architecture.X86;

        private readonly IEnumerable<Package<TParam, TInstallationType>> _packages;
        private readonly TParam _parameter;
        private readonly IInstallationTypeProvider<TInstallationType> _installationTypeProvider;

        protected PackageInstallationStrategyBase(IEnumerable<Package<TParam, TInstallationType>> packages, TParam parameter, IInstallationTypeProvider<TInstallationType> installationTypeProvider)
        {
            _packages = packages;
            _parameter = parameter;
            _installationTypeProvider = installationTypeProvider;
        }

        /// <summary>
        /// Install-type actions request a package only when it belongs to the installation type,
        /// the architecture and the parameter; otherwise it is left untouched (None).
        /// </summary>
        public RequestState? PlanPackage(LaunchAction launchAction, string packageId)
        {
            var package = FindPackage(packageId);
            // Ids missing from the list get null, not None, so they keep whatever Burn planned.
            if (package == null) return null;

            switch (launchAction)
            {
                case LaunchAction.Install:
                case LaunchAction.Modify:
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    return IsWanted(package) ? RequestState.Present : RequestState.None;
                // Repair needs both that the package is wanted and that it is repairable;
                // otherwise it is left alone.
                case LaunchAction.Repair:
                    return IsWanted(package) && package.IsRepairable ? RequestState.Repair : RequestState.None;
                case LaunchAction.Cache:
                    return IsWanted(package) ? RequestState.Cache : RequestState.None;
                // Uninstall ignores installation type, architecture and parameter. Every removable
                // package in the list is removed.
                case LaunchAction.Uninstall:
                    return package.IsRemovable ? RequestState.Absent : RequestState.None;
                // Layout caches only packages marked for acquisition during layout, whatever the
                // installation type.
                case LaunchAction.Layout:
                    return package.AcquireDuringLayout ? RequestState.Cache : RequestState.None;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Derived strategies may plan features; null leaves each feature's plan to Burn.
        /// </summary>
        public virtual FeatureState? PlanMsiFeature(LaunchAction launchAction, string packageId, string featureId)
        {
            return null;
        }

        public virtual void DetectAdditionalInformation()
        {
        }

        public virtual string GetPackageNameFromId(string packageId)
        {
            // Unknown ids, or packages without a display name, are shown by their id.
            return FindPackage(packageId)?.DisplayName ?? packageId;
        }

        private Package<TParam, TInstallationType> FindPackage(string packageId)
        {
            // Linear search; with duplicate ids, the first package in the list wins.
            return _packages.FirstOrDefault(p => p.PackageId == packageId);
        }

        private bool IsWanted(Package<TParam, TInstallationType> package)
        {
            // All three must hold. For example, a package whose Architectures has no flag in
            // common with OsArchitecture is never wanted, whatever its installation types.
            return package.InstallationTypes.Contains(_installationTypeProvider.InstallationType)
                && (package.Architectures & OsArchitecture) != 0
                && package.AdditionalPredicate(_parameter);
        }
    }
}
