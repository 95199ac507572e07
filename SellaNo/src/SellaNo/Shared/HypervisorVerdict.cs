namespace SellaNo.Shared
{
    /// <summary>Hypervisor state.</summary>
    public enum HypervisorVerdict
    {
        /// <summary>Hypervisor is running.</summary>
        Running,
        /// <summary>Hypervisor is set to not launch.</summary>
        LaunchDisabled,
        /// <summary>Hypervisor is not running.</summary>
        NotRunning
    }

    /// <summary>Hypervisor boot launch type.</summary>
    public enum HypervisorLaunchType
    {
        /// <summary>
        /// Launch type could not be read or was not recognised.
        /// </summary>
        Unknown,
        Auto,
        Off
    }
}
