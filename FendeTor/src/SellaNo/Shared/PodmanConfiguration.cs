/*
 * Enums for Podman setup checks: reasons a drive qualifies or not, disk tiers, an overall disk
 * verdict, and Podman install status.
 */
namespace SellaNo.Shared
{
    public enum DiskDriveReason
    {
        Eligible,
        BelowSystemReserve,
        SpaceShort,
        ProbeFailed,
        NotSsd
    }

    public enum DiskTier
    {
        Base,
        Cuda,
        Rocm
    }

    public enum DiskVerdict
    {
        Ok,
        SystemCacheShort,
        NoSsd,
        SpaceShort,
        InvalidThresholds,
        SsdSpaceShort
    }

    public enum PodmanInstallStatus
    {
        NotInstalled,
        Compatible,
        Incompatible,
        DetectionFailed
    }
}
