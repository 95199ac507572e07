/*
 * Detects whether the Darlin bundle or its Backend or BackendDB MSI packages are still registered.
 * It scans the Uninstall registry keys in both hives and both registry views for a matching
 * BundleUpgradeCode, then asks msi.dll for products related to each package upgrade code.
 * FindInstalledTargets reports the first registration it finds and turns any failure into
 * Unconfirmed. RequireRecovered and RequireNoBundle throw as long as anything remains.
 */
using System;
using Microsoft.Win32;

namespace SellaNo.Installer
{
    /// <summary>Exclusive detection scope for user-supplied per-machine recovery.</summary>
    internal static class RecoveryState
    {
        /// <summary>
        /// The Global\ prefix puts the name in the global kernel namespace, so it is shared across
        /// sessions.
        /// </summary>
        internal const string MutexName = @"Global\SellaNo.InstallRecovery";
        internal const string BundleUpgrade = "{AC693919-80DF-4B2A-B7EE-B4653E7E92C1}";
        internal const string BackendUpgrade = "{7DE615BA-ADCF-47F6-9C6F-13A27B2963CD}";
        internal const string DatabaseUpgrade = "{B8CB3C30-5D38-4312-B52D-EC5826041D32}";
        /// <summary>
        /// Called with index 0, it asks for the first related product. Status 0 means one was found
        /// and its 38-character product GUID was written to the buffer, which is why the buffer
        /// holds 39 characters. Status 259 (ERROR_NO_MORE_ITEMS) means none exist.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(string upgrade, uint reserved, uint index, System.Text.StringBuilder product);
        /// <summary>
        /// Unconfirmed is not None, so a failed probe reports true and is never read as absence.
        /// </summary>
        internal static bool HasInstalledTargets(Action<string> log)
            { return FindInstalledTargets(log) != InstalledTargets.None; }
        /// <summary>Snapshot of existing registrations. None means a discovery
        /// query completed successfully and found none; Unconfirmed is the only
        /// safe answer after a provider exception.</summary>
        internal static InstalledTargets FindInstalledTargets(Action<string> log)
        {
            // The registry scan runs first, so a bundle match wins over MSI-only. Any exception,
            // including an unexpected MSI status, is logged and returned as Unconfirmed.
            try
            {
                // Both views are checked because 32-bit registrations are stored separately from
                // 64-bit ones.
                foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                    foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (k == null) continue;
                            foreach (string name in k.GetSubKeyNames())
                                using (var product = k.OpenSubKey(name))
                                {
                                    object value = product == null ? null : product.GetValue("BundleUpgradeCode");
                                    // The value may be a multi-string (string[]) or a single
                                    // string. A missing or other-typed value becomes a one-element
                                    // array holding null, which TryParse rejects.
                                    foreach (string actual in value as string[] ?? new[] { value as string })
                                    {
                                        Guid actualGuid;
                                        // Comparing as Guid makes case and the presence of braces
                                        // irrelevant.
                                        if (Guid.TryParse(actual, out actualGuid) && actualGuid == new Guid(BundleUpgrade))
                                        {
                                            log("Uninstall detection found Bundle: " + hive + "/" + view + "; key=" + name);
                                            return InstalledTargets.Bundle;
                                        }
                                    }
                                }
                        }
                foreach (string upgrade in new[] { BackendUpgrade, DatabaseUpgrade })
                {
                    var product = new System.Text.StringBuilder(39);
                    uint status = MsiEnumRelatedProducts(upgrade, 0, 0, product);
                    if (status == 0)
                    {
                        log("Uninstall detection found MSI without a recognized Bundle: package=" + (upgrade == BackendUpgrade ? "Backend" : "BackendDB") + "; product=" + product);
                        return InstalledTargets.MsiOnly;
                    }
                    // Any status other than 0 or 259 is an error and, through the catch, leads to
                    // Unconfirmed rather than None.
                    if (status != 259) throw new InvalidOperationException("MSI detection failed: " + status);
                }
                log("Uninstall detection found no Darlin Bundle, Backend, or BackendDB registration.");
                return InstalledTargets.None;
            }
            catch (Exception ex) { log("Uninstall detection could not confirm absence: " + ex); return InstalledTargets.Unconfirmed; }
        }

        /// <summary>Recovery cannot report manual-intervention-free success while
        /// a registration can still return.</summary>
        internal static void RequireRecovered()
        {
            // The MSI probes run before the bundle checks, and any status other than 259 throws,
            // error codes included. An unknown state therefore never counts as recovered.
            foreach (string upgrade in new[] { BackendUpgrade, DatabaseUpgrade })
            {
                var product = new System.Text.StringBuilder(39);
                uint status = MsiEnumRelatedProducts(upgrade, 0, 0, product);
                if (status != 259)
                    throw new InvalidOperationException("Recovery is not complete (MSI probe=" + status + ", product=" + product + "). Run -recoverinstall again.");
            }
            RequireNoBundle(RegistryHive.LocalMachine);
            RequireNoBundle(RegistryHive.CurrentUser);
        }

        internal static void RequireNoPerUserBundle() { RequireNoBundle(RegistryHive.CurrentUser); }

        /// <summary>
        /// Runs the same scan as FindInstalledTargets for a single hive but throws at the first
        /// matching key. For the current-user hive the message says manual recovery is needed
        /// rather than asking for a rerun.
        /// </summary>
        static void RequireNoBundle(RegistryHive hive)
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (k == null) continue;
                    foreach (string name in k.GetSubKeyNames())
                        using (var product = k.OpenSubKey(name))
                        {
                            object value = product == null ? null : product.GetValue("BundleUpgradeCode");
                            foreach (string actual in value as string[] ?? new[] { value as string })
                                if (Guid.TryParse(actual, out var guid) && guid == new Guid(BundleUpgrade))
                                    throw new InvalidOperationException("Darlin bundle is still registered in " + hive + ": " + name +
                                        (hive == RegistryHive.CurrentUser ? ". Per-user bundles require manual recovery; this mode supports per-machine installations only." : ". Run -recoverinstall again."));
                        }
                }
        }
    }
}
