/*
 * Turns three preload checks into one process exit code: the first failing check, in a fixed
 * order, picks the code, and 0 means every check passed.
 */
namespace SellaNo.Shared {

    public static class PreloadGate {
        public const int ExitWindowsBuildUnsupported = 41;
        public const int ExitDiskSpaceShort = 42;
        public const int ExitRestartPending = 43;
        public const int ExitOtherVersionInstalled = 44;
        public const int ExitAlreadyRunning = 45;

        /// <summary>
        /// Three disk verdicts pass; any other value fails the disk check.
        /// </summary>
        public static bool DiskPasses(DiskVerdict disk) {
            return disk == DiskVerdict.Ok || disk == DiskVerdict.NoSsd || disk == DiskVerdict.SsdSpaceShort;
        }

        // 1. unsupported OS; 2. disk verdict; 3. pending restart; otherwise 0.
        public static int Decide(bool windowsBuildAllowed, DiskVerdict disk, bool restartPending) {
            // For example, an unsupported build with a restart pending yields 41, not 43.
            if (!windowsBuildAllowed) return ExitWindowsBuildUnsupported;
            if (!DiskPasses(disk)) return ExitDiskSpaceShort;
            if (restartPending) return ExitRestartPending;
            return 0;
        }
    }
}
