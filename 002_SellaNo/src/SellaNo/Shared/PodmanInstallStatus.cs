namespace SellaNo.Shared
{
    /// <summary>Result of Podman verification after running the installer.</summary>
    public enum PodmanInstallStatus
    {
        /// <summary>Podman is not installed.</summary>
        NotInstalled,
        /// <summary>Podman is installed and detected as compatible.</summary>
        Compatible,
        /// <summary>Podman was detected, but is not compatible.</summary>
        Incompatible,
        /// <summary>Detection failed despite a successful installer exit.</summary>
        DetectionFailed
    }
}
