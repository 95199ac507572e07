/*
 * Describes a package by architectures, installation types and a predicate over a caller-chosen
 * parameter. By default a package is removable, repairable and acquired during layout, and the
 * predicate accepts every parameter.
 */
using System;

namespace FendeTor.Common
{
    // Metadata for a single installable package.
    public class Package<TParam, TInstallationType>
    {
        public string PackageId { get; set; }
        public string DisplayName { get; set; }
        public Architecture Architectures { get; set; }
        public TInstallationType[] InstallationTypes { get; set; }
        public Func<TParam, bool> AdditionalPredicate { get; set; } = param => true;

        public bool IsRemovable { get; set; } = true;
        public bool IsRepairable { get; set; } = true;
        public bool AcquireDuringLayout { get; set; } = true;
    }
}
