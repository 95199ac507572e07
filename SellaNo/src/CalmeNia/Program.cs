using System;
using CalmeNia.Recovery;

namespace CalmeNia
{
    internal static class Program
    {
        /// <summary>
        /// Every entry point takes the whole argv, with the exe path at [0] and the verb at [1].
        /// </summary>
        [STAThread]
        private static int Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            switch (args.Length > 1 ? args[1] : null)
            {
                case "recoverinstall":
                    return RecoveryEntry.Run(args);
                case "newuninstall":
                    return NewUninstallEntry.Run(args);
                case InstallRecovery.CleanupWorkerVerb:
                    return RecoveryDirectoryCleanup.RunWorker(args);
                default:
                    return InstallRecovery.ERROR_INVALID_PARAMETER;
            }
        }
    }
}
