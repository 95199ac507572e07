/*
 * Installation states of a bootstrapper run; members take values 0 to 5 in declaration order.
 */
namespace FendeTor.Common
{
    public enum BurnInstallationState
    {
        Initializing,
        Detected,
        Applying,
        Applied,
        Failed,
        DetectedNewer
    }
}
