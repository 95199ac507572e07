/*
 * Update check states; Unknown is value 0, so a default UpdateState is Unknown.
 */
namespace FendeTor.Common
{
    public enum UpdateState
    {
        Unknown,
        Initializing,
        Checking,
        Current,
        Available,
        Failed
    }
}
