/*
 * Declares nine recovery operations, from an idle check and backup through stopping the
 * application and uninstalling by product code to verification and registration removal.
 */
using System.Collections.Generic;

namespace CalmeNia.Recovery
{
    interface IRecoveryOperations
    {
        void CheckIdle();
        IList<string> PrepareAndBackup();
        void StopApplication();
        void TryRemoveInstallDirectory();
        int Uninstall(string productCode);
        bool IsAbsent(string productCode);
        void VerifyNoProducts();
        void VerifyApplicationStopped();
        void RemoveBundleRegistration();
    }
}
