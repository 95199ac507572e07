/*
 * Enumerates five outcome codes, numbered 0 to 4, with no behavior of their own.
 */
using SellaNo.Installer;

namespace CalmeNia
{
    internal enum DebugUrlOutcome
    {
        Written = 0,
        Removed = 1,
        NotPresent = 2,
        Rejected = 3,
        Failed = 4
    }
}
