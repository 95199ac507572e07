/*
 * Carries out the machine-level steps of recovery and of the new uninstall. These steps resolve
 * the install root, save registry keys as XML snapshots, stop services and processes, and
 * uninstall related MSI products. They also remove the install directory through a child run of
 * this exe, and delete bundle registrations and dependency records. PrepareAndBackup must run
 * first, because it sets installRoot, which ApplicationServices, ApplicationProcesses and the
 * directory removal read. Without a root, these fall back to the fixed service names, find no
 * processes and skip the cleanup. Uninstall keys and the resume key are saved as numbered
 * snapshots before this class deletes them, and RunNewUninstall chains the steps so that one
 * failing component does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using SellaNo.Installer;

namespace CalmeNia.Recovery
{
    /// <summary>
    /// The machine side of recovery and of the new uninstall. Every message goes to the caller's
    /// log and to Recovery.log in a private backup directory under ProgramData, which also holds
    /// the registry snapshots and the MSI uninstall logs and is kept after Dispose.
    /// </summary>
    internal sealed class InstallRecovery : IRecoveryOperations, IDisposable
    {
        /// <summary>
        /// Win32 codes used as results: 87 for an unknown verb, 1460 when msiexec exceeds its time
        /// limit, and 3010, which RunNewUninstall accepts as a successful uninstall.
        /// </summary>
        internal const int ERROR_INVALID_PARAMETER = 87;
        internal const int ERROR_TIMEOUT = 1460;
        internal const int ERROR_INSTALL_FAILURE = 1603;
        internal const int ERROR_INSTALL_ALREADY_RUNNING = 1618;
        internal const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        /// <summary>
        /// The verb with which this exe starts itself as the directory cleanup worker.
        /// </summary>
        internal const string CleanupWorkerVerb = "cleanup2";

        /// <summary>
        /// Each instance appends a GUID in "N" form to this prefix, so each run gets a fresh
        /// directory.
        /// </summary>
        internal const string DirectoryPrefix = "SellaNo-Recovery-";
        internal const string LogName = "Recovery.log";
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DependenciesKeyPath = @"SOFTWARE\Classes\Installer\Dependencies";
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";
        private const string OperatorService = "darlinoperator";
        /// <summary>
        /// The limits are in milliseconds: one minute per service stop or process exit, two minutes
        /// per cleanup worker run, and thirty minutes per MSI uninstall.
        /// </summary>
        private const int ServiceTimeoutMs = 60000;
        private const int CleanupTimeoutMs = 120000;
        private const int UninstallTimeoutMs = 1800000;

        /// <summary>
        /// Lists the products of an upgrade code one index at a time. The caller's buffer must hold
        /// 39 characters.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);

        [DllImport("msi.dll", EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode)]
        private static extern int MsiQueryProductState(string productCode);

        private readonly Action<string> log;
        private readonly StreamWriter writer;
        /// <summary>
        /// Set by PrepareAndBackup; it stays null before that call or when no root resolves.
        /// </summary>
        private string installRoot;
        /// <summary>
        /// Counter behind the Backup-NNN.xml names. Save increments it before use, so the files
        /// start at 001.
        /// </summary>
        private int backups;

        internal string DirectoryPath { get; private set; }

        /// <summary>
        /// Creates the backup directory with its own access list and opens Recovery.log for
        /// appending. AutoFlush keeps each line on disk even if the process ends abruptly.
        /// </summary>
        internal InstallRecovery(Version version, Action<string> log)
        {
            this.log = log;
            DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                DirectoryPrefix + Guid.NewGuid().ToString("N"));
            // Only SYSTEM and the Administrators group may read the snapshots; inherited access is
            // dropped.
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            // Both rules carry container and object inheritance, so files and subdirectories
            // created inside receive the same two entries.
            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(DirectoryPath, security);
            writer = new StreamWriter(Path.Combine(DirectoryPath, LogName), true, Encoding.UTF8) { AutoFlush = true };
            Log("Recovery for version " + version + "; backup directory " + DirectoryPath);
        }

        /// <summary>
        /// Writes to the caller's log first, swallowing any exception it throws, then to
        /// Recovery.log with a round-trip local timestamp. An exception from the file writer is not
        /// caught here.
        /// </summary>
        private void Log(string message)
        {
            try { log(message); } catch { }
            writer.WriteLine(DateTime.Now.ToString("O", CultureInfo.InvariantCulture) + " " + message);
        }

        internal void Failure(Exception exception)
        {
            // Everything is caught, including a writer that is already disposed, so reporting a
            // failure never throws.
            try { Log("FAILED: " + exception); } catch { }
        }

        public void Dispose()
        {
            writer.Dispose();
        }

        /// <summary>
        /// Only tests whether the mutex exists, and releases the handle at once. The check neither
        /// waits for the mutex nor takes it.
        /// </summary>
        public void CheckIdle()
        {
            // Windows Installer holds this mutex while any installation runs.
            Mutex running;
            if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out running))
            {
                running.Dispose();
                throw new InvalidOperationException("Windows Installer is busy with another installation.");
            }
        }

        /// <summary>
        /// Resolves installRoot and snapshots the settings key, the service keys and each bundle
        /// uninstall entry in both registry views. It returns the product codes related to the
        /// backend and database upgrade codes, with duplicates removed.
        /// </summary>
        public IList<string> PrepareAndBackup()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                string recorded;
                using (var settings = machine.OpenSubKey(PersistedSettings.KeyPath))
                    recorded = settings == null ? null : settings.GetValue("InstallDestination") as string;
                string source;
                // Directory.Exists is handed to the resolver for testing candidates, and source is
                // only logged.
                installRoot = InstallRootResolver.Resolve(recorded, InstallRootResolver.ServiceImagePaths(), Directory.Exists, out source);
                Log("Install root=" + (installRoot ?? "(none)") + "; source=" + source);
                Backup(machine, "HKLM", PersistedSettings.KeyPath);
                // This runs after installRoot is set, so services found by an image path under the
                // root are backed up as well.
                foreach (string service in ApplicationServices())
                    Backup(machine, "HKLM", ServicesKeyPath + "\\" + service);
                // Both the 64-bit and 32-bit uninstall views are searched, and the saved location
                // records which view an entry came from.
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var uninstall = root.OpenSubKey(UninstallKeyPath))
                        if (uninstall != null)
                            foreach (string name in uninstall.GetSubKeyNames())
                                using (var key = uninstall.OpenSubKey(name))
                                    if (key != null && RecoveryWorkflow.ContainsGuid(key.GetValue("BundleUpgradeCode"), RecoveryState.BundleUpgrade))
                                        Save(Snapshot(key, name), "HKLM(" + view + ")\\" + UninstallKeyPath + "\\" + name);
                // Enumerated after the backup, so a failing query cannot leave the settings unsaved.
                var products = RelatedProducts(RecoveryState.BackendUpgrade)
                    .Concat(RelatedProducts(RecoveryState.DatabaseUpgrade)).Distinct().ToList();
                Log("Related products=" + (products.Count == 0 ? "(none)" : string.Join(",", products)));
                return products;
            }
        }

        /// <summary>
        /// The order matters: the operator service is disabled, each application service is
        /// stopped, and then any process still running from under the root is killed. The sc.exe
        /// call is also given 1060, the Win32 code for a service that does not exist.
        /// </summary>
        public void StopApplication()
        {
            // The Operator service is disabled first so it cannot start the others again; it stays
            // disabled until recovery or a reinstallation succeeds.
            NewUninstallProcess.RunProcess(Path.Combine(Environment.SystemDirectory, "sc.exe"),
                "config " + OperatorService + " start= disabled", ServiceTimeoutMs, Log, 1060);
            foreach (string name in ApplicationServices())
                using (var service = new ServiceController(name))
                {
                    ServiceControllerStatus status;
                    // A service that is not installed throws here and is skipped.
                    try { status = service.Status; }
                    catch (InvalidOperationException) { continue; }
                    if (status == ServiceControllerStatus.Stopped) continue;
                    Log("Stopping service " + name + " (" + status + ")");
                    // A stop that is already pending is only waited on. WaitForStatus throws
                    // System.ServiceProcess.TimeoutException after a minute, which ends the
                    // method.
                    if (status != ServiceControllerStatus.StopPending) service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(ServiceTimeoutMs));
                }
            // Processes are listed only after the services have stopped, so only leftovers are
            // killed.
            foreach (int id in ApplicationProcesses())
            {
                // GetProcessById throws ArgumentException for a process that has already exited,
                // and that id is skipped.
                try
                {
                    using (var process = Process.GetProcessById(id))
                    {
                        Log("Stopping process " + id + " " + process.ProcessName);
                        process.Kill();
                        process.WaitForExit(ServiceTimeoutMs);
                    }
                }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Checks the result of StopApplication and throws on the first service that is still
        /// running or on any leftover process, so the calling step fails before any files are
        /// touched.
        /// </summary>
        public void VerifyApplicationStopped()
        {
            foreach (string name in ApplicationServices())
                using (var service = new ServiceController(name))
                {
                    ServiceControllerStatus status;
                    try { status = service.Status; }
                    catch (InvalidOperationException) { continue; }
                    if (status != ServiceControllerStatus.Stopped)
                        throw new InvalidOperationException("Service still running: " + name + " (" + status + ")");
                }
            List<int> running = ApplicationProcesses();
            if (running.Count > 0)
                throw new InvalidOperationException("Processes still running from " + installRoot + ": " + string.Join(",", running));
            Log("Application stopped.");
        }

        public void TryRemoveInstallDirectory()
        {
            RemoveInstallDirectory(true);
        }

        /// <summary>
        /// The directory is deleted by a child run of this same exe with the cleanup verb and the
        /// validated root in quotes, within two minutes per run. RunCleanup receives an attempt
        /// that counts only exit code 0 as success, a two-second sleep, and bestEffort to decide
        /// how failure is handled.
        /// </summary>
        private void RemoveInstallDirectory(bool bestEffort)
        {
            if (installRoot == null)
            {
                Log("No install root resolved; directory cleanup skipped.");
                return;
            }
            // The root is validated before any process starts, and the worker receives the
            // validated form.
            string root = RecoveryDirectoryCleanup.ValidateInstallRoot(installRoot);
            string worker = typeof(InstallRecovery).Assembly.Location;
            RecoveryDirectoryCleanup.RunCleanup(bestEffort,
                () => RecoveryDirectoryCleanup.RunBounded(worker, CleanupWorkerVerb + " \"" + root + "\"", CleanupTimeoutMs, Log) == 0,
                () => Thread.Sleep(2000), Log);
        }

        /// <summary>
        /// Runs msiexec /x silently, without a restart, with a verbose log named after the product
        /// code in the backup directory. It returns msiexec's exit code unchanged, or 1460 when
        /// thirty minutes pass and msiexec is killed.
        /// </summary>
        public int Uninstall(string productCode)
        {
            string msiLog = Path.Combine(DirectoryPath, productCode + "-uninstall.log");
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            string arguments = "/x " + productCode + " /qn /norestart /l*v \"" + msiLog + "\"";
            Log("Execute: " + msiexec + " " + arguments);
            using (var process = SellaNo.Shared.EmptyInputProcess.Start(msiexec, arguments, Environment.SystemDirectory))
            {
                if (!process.WaitForExit(UninstallTimeoutMs))
                {
                    // Kill throws InvalidOperationException when the process has exited in the
                    // meantime, and that case is ignored.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    Log("Uninstall of " + productCode + " reached " + UninstallTimeoutMs + " ms; msiexec terminated.");
                    return ERROR_TIMEOUT;
                }
                Log("Uninstall of " + productCode + " exit=" + process.ExitCode);
                return process.ExitCode;
            }
        }

        public bool IsAbsent(string productCode)
        {
            // INSTALLSTATE_UNKNOWN (-1): the product is neither advertised nor installed.
            int state = MsiQueryProductState(productCode);
            Log("Product " + productCode + " state=" + state);
            // Any other state, including advertised, counts as present.
            return state == -1;
        }

        public void VerifyNoProducts()
        {
            // Enumerates both upgrade codes again. A failed query throws from RelatedProducts,
            // which also fails this check.
            foreach (string upgrade in new[] { RecoveryState.BackendUpgrade, RecoveryState.DatabaseUpgrade })
            {
                List<string> products = RelatedProducts(upgrade);
                if (products.Count > 0)
                    throw new InvalidOperationException("Products still installed for " + upgrade + ": " + string.Join(",", products));
            }
        }

        public void RemoveBundleRegistration()
        {
            string cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache");
            // The 64-bit view comes first, so RemoveBundles reads the machine's dependency records
            // from that view only.
            using (var machine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var machine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                RemoveBundles(new[] { machine64, machine32 }, "HKLM", cacheRoot, true);
        }

        /// <summary>
        /// Each component is one step; a failed step is a warning and the others still run. The
        /// invoking user's own items are removed by the bootstrapper afterwards.
        /// </summary>
        internal void RunNewUninstall(string userSid, Action<int> progress)
        {
            // The meter turns each finished step into a progress value. Range receives 0, 100 and
            // 8, and eight steps run below, so keep the two in line when a step is added or
            // removed.
            var meter = new UninstallStepProgress(progress);
            var steps = new UninstallSteps(Log, meter.Complete);
            // The list starts empty, so if the backup step fails, the uninstall step has no
            // products to loop over.
            IList<string> products = new List<string>();
            meter.Range(0, 100, 8);
            steps.Run("Resolve install root and back up", () => products = PrepareAndBackup());
            steps.Run("Stop application", () => { StopApplication(); VerifyApplicationStopped(); });
            steps.Run("Remove sendtodarlin MSIX for all users", () => NewUninstallProcess.RemoveMsix(true, Log));
            steps.Run("Uninstall products", () =>
            {
                foreach (string product in products)
                {
                    int code = Uninstall(product);
                    // 1605 is the MSI code for an unknown product, and 3010 means a restart is
                    // required; both pass. The product must still be absent afterwards.
                    if (code != 0 && code != 1605 && code != ERROR_SUCCESS_REBOOT_REQUIRED)
                        throw new InvalidOperationException("Uninstall of " + product + " failed: " + code);
                    if (!IsAbsent(product)) throw new InvalidOperationException("Product still present: " + product);
                }
            });
            // Here the directory removal runs strictly, unlike TryRemoveInstallDirectory.
            steps.Run("Delete install directory", () => RemoveInstallDirectory(false));
            steps.Run("Clear persisted settings", () =>
            {
                if (!PersistedSettings.Remove(Log)) throw new InvalidOperationException("Persisted settings remain.");
            });
            steps.Run("Remove bundle registrations", RemoveBundleRegistration);
            steps.Run("Clean invoking user " + userSid, () => CleanUser(userSid));
            Log("Machine uninstall finished; failed components=" + steps.Failures);
        }

        /// <summary>
        /// What only the elevated process can remove for the invoking user, whose hive is reached
        /// through HKEY_USERS since the elevated account may be another one.
        /// </summary>
        private void CleanUser(string userSid)
        {
            using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            using (var user = users.OpenSubKey(userSid, true))
            {
                // The hive is opened writable because of the deletions below. A hive that is not
                // loaded under HKEY_USERS skips the whole per-user cleanup.
                if (user == null)
                {
                    Log("HKEY_USERS\\" + userSid + " is not loaded; per-user cleanup skipped.");
                    return;
                }
                string scope = "HKU\\" + userSid;
                // Shell Folders holds the user's Local AppData path. Without that value, the
                // per-user Package Cache root is passed as null.
                string localAppData;
                using (var folders = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                    localAppData = folders == null ? null : folders.GetValue("Local AppData") as string;
                // The user hive is the only root here, so dependency records are read from that
                // user's Dependencies key, and machineScope is false.
                RemoveBundles(new[] { user }, scope, localAppData == null ? null : Path.Combine(localAppData, "Package Cache"), false);
                Backup(user, scope, ResumeGate.LastApplyKeyPath);
                // The snapshot is taken first. Passing false makes the delete ignore a key that is
                // already missing.
                user.DeleteSubKeyTree(ResumeGate.LastApplyKeyPath, false);
                using (var runOnce = user.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                    if (runOnce != null)
                        foreach (string name in runOnce.GetValueNames())
                        {
                            // The entry ResumeGate.RunOnceCommand writes: "<exe>" /resumeinstall.
                            string command = runOnce.GetValue(name) as string;
                            // Only values that end in the quoted exe path and the resume switch
                            // are removed, and other RunOnce entries are left alone.
                            if (command == null || !command.EndsWith("\" /resumeinstall", StringComparison.OrdinalIgnoreCase)) continue;
                            runOnce.DeleteValue(name, false);
                            Log("Removed resume RunOnce entry " + name + ": " + command);
                        }
            }
        }

        /// <summary>
        /// Removes each bundle registration of this product under the given registry roots: a
        /// legacy registration with its Package Cache folder, or a state-only remnant whose only
        /// other trace is a bundle dependency record; then each removed bundle's own dependency
        /// record, once every dependent of it is part of this removal or orphaned.
        /// </summary>
        internal void RemoveBundles(RegistryKey[] roots, string scope, string cacheRoot, bool machineScope)
        {
            // Indexes uninstall registrations by provider key, and dependency providers with their
            // location and display name. The index later decides which state-only remnants and
            // which dependents may go.
            var index = new RecoveryDependencyIndex();
            // Item4 true marks a legacy bundle whose Package Cache folder is removed as well;
            // state-only entries join with false.
            var accepted = new List<Tuple<RegistryKey, string, XElement, bool>>();
            var stateOnly = new List<Tuple<RegistryKey, string, XElement>>();
            foreach (RegistryKey root in roots)
                using (var uninstall = root.OpenSubKey(UninstallKeyPath))
                    if (uninstall != null)
                        foreach (string name in uninstall.GetSubKeyNames())
                            using (var key = uninstall.OpenSubKey(name))
                            {
                                if (key == null) continue;
                                XElement snapshot = Snapshot(key, name);
                                // State-only entries are held back until each dependency provider
                                // is indexed, because accepting them depends on the index.
                                if (NewUninstallPolicy.IsStateOnlyBundle(snapshot))
                                {
                                    stateOnly.Add(Tuple.Create(root, name, snapshot));
                                    continue;
                                }
                                index.AddRegistration(name, key.GetValue("BundleProviderKey") as string, Location(scope, root, UninstallKeyPath + "\\" + name));
                                Version version;
                                // An entry that is neither state-only nor legacy is indexed as a
                                // registration but is never removed.
                                if (NewUninstallPolicy.TryLegacyBundle(name, key.GetValue, cacheRoot, out version))
                                    accepted.Add(Tuple.Create(root, name, snapshot, true));
                            }
            // Dependency records are read from the first root only, even when two views are
            // passed.
            RegistryKey dependencyRoot = roots[0];
            using (var dependencies = dependencyRoot.OpenSubKey(DependenciesKeyPath))
                if (dependencies != null)
                    foreach (string provider in dependencies.GetSubKeyNames())
                        using (var key = dependencies.OpenSubKey(provider))
                            if (key != null)
                                index.AddProvider(provider, Location(scope, dependencyRoot, DependenciesKeyPath + "\\" + provider),
                                    machineScope, key.GetValue("DisplayName") as string);
            foreach (var item in stateOnly)
            {
                // A state-only entry is kept unless the index ties its name to a bundle dependency
                // record.
                if (!index.IsBundleRemnant(item.Item2))
                {
                    Log("Kept state-only registration without a bundle dependency record: " + NewUninstallPolicy.DescribeKey(item.Item3));
                    continue;
                }
                try
                {
                    // Its own uninstall key and its own dependency record are the only owners allowed.
                    index.RequireOnlyStateRemnants(item.Item2,
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Location(scope, item.Item1, UninstallKeyPath + "\\" + item.Item2) },
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Location(scope, dependencyRoot, DependenciesKeyPath + "\\" + item.Item2) });
                    // Reached only when RequireOnlyStateRemnants did not throw. A throw means
                    // other owners exist, and the entry is kept.
                    accepted.Add(Tuple.Create(item.Item1, item.Item2, item.Item3, false));
                }
                catch (InvalidOperationException ex)
                {
                    Log("Kept state-only registration: " + ex.Message + "; " + NewUninstallPolicy.DescribeKey(item.Item3));
                }
            }
            var recovering = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var providers = new List<string>();
            foreach (var item in accepted)
            {
                // The provider is read back from the snapshot's BundleProviderKey value, and the
                // registration name is used when none is recorded.
                string provider = item.Item3.Elements("Value").Where(v => (string)v.Attribute("Name") == "BundleProviderKey")
                    .Select(v => (string)v.Element("Item")).FirstOrDefault() ?? item.Item2;
                // Both names go into recovering, so a dependent that names either the registration
                // or its provider counts as part of this removal.
                recovering.Add(item.Item2);
                recovering.Add(provider);
                if (!providers.Contains(provider, StringComparer.OrdinalIgnoreCase)) providers.Add(provider);
            }
            foreach (var item in accepted)
            {
                string location = Location(scope, item.Item1, UninstallKeyPath + "\\" + item.Item2);
                // Each key is saved before it is deleted. Passing false lets a key that has
                // already vanished pass without an error.
                Save(item.Item3, location);
                using (var uninstall = item.Item1.OpenSubKey(UninstallKeyPath, true))
                    uninstall.DeleteSubKeyTree(item.Item2, false);
                Log("Removed bundle registration " + location);
                // Only legacy bundles have their cache directory removed, with a callback for
                // scheduling the deletion at restart.
                if (item.Item4)
                    BundleCacheCleanup.Remove(BundleCacheCleanup.Directory(cacheRoot, item.Item2), BundleCacheCleanup.ScheduleDeleteAtRestart, Log);
            }
            // RemoveDependency receives callbacks to back up the record, test whether it exists,
            // check its dependents, delete it and report that it is absent. Which of them run, and
            // in what order, is decided there.
            foreach (string provider in providers)
            {
                string path = DependenciesKeyPath + "\\" + provider;
                NewUninstallPolicy.RemoveDependency(
                    () => Backup(dependencyRoot, scope, path),
                    () => { using (var key = dependencyRoot.OpenSubKey(path)) return key != null; },
                    () => Dependents(dependencyRoot, path).All(dependent =>
                    {
                        string reason;
                        bool orphan = index.IsOrphan(dependent, recovering, out reason);
                        Log("Dependent " + dependent + " of " + provider + ": " + reason);
                        return orphan || recovering.Contains(dependent);
                    }),
                    () =>
                    {
                        using (var dependencies = dependencyRoot.OpenSubKey(DependenciesKeyPath, true))
                            dependencies.DeleteSubKeyTree(provider, false);
                        Log("Removed dependency record " + Location(scope, dependencyRoot, path));
                    },
                    () => Log("Dependency record absent: " + Location(scope, dependencyRoot, path)));
            }
        }

        /// <summary>
        /// Returns the names under the provider's Dependents subkey, or an empty list when that
        /// subkey is missing.
        /// </summary>
        private static List<string> Dependents(RegistryKey root, string providerPath)
        {
            using (var dependents = root.OpenSubKey(providerPath + "\\Dependents"))
                return dependents == null ? new List<string>() : dependents.GetSubKeyNames().ToList();
        }

        private static string Location(string scope, RegistryKey root, string path)
        {
            // Marks the 32-bit view, for example HKLM(32)\SOFTWARE\..., while 64-bit roots get no
            // suffix.
            return scope + (root.View == RegistryView.Registry32 ? "(32)" : "") + "\\" + path;
        }

        /// <summary>
        /// The registry key as XML: a Value element per value with its Name and Kind and an Item
        /// per string (binary data as Base64), and a Key element per subkey.
        /// </summary>
        internal static XElement Snapshot(RegistryKey key, string name)
        {
            // Produces an in-memory tree that Save writes out, with the key's name as its Name
            // attribute.
            var element = new XElement("Key", new XAttribute("Name", name));
            foreach (string value in key.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps expandable strings as stored, with their
                // %variables% intact.
                object data = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A multi-string gives one Item per string, binary data gives one Base64 Item, and
                // numbers give invariant decimal text. Example: REG_BINARY 01 02 becomes the Item
                // "AQI=".
                IEnumerable<string> items = data as string[]
                    ?? (data is byte[] ? new[] { Convert.ToBase64String((byte[])data) }
                    : new[] { Convert.ToString(data, CultureInfo.InvariantCulture) });
                element.Add(new XElement("Value", new XAttribute("Name", value), new XAttribute("Kind", key.GetValueKind(value)),
                    items.Select(item => new XElement("Item", item))));
            }
            // Recurses into each subkey that opens, so the snapshot covers the whole tree.
            foreach (string subkey in key.GetSubKeyNames())
                using (var child = key.OpenSubKey(subkey))
                    if (child != null) element.Add(Snapshot(child, subkey));
            return element;
        }

        private void Backup(RegistryKey root, string scope, string path)
        {
            // A missing key writes no file.
            using (var key = root.OpenSubKey(path))
                if (key != null) Save(Snapshot(key, path), Location(scope, root, path));
        }

        private void Save(XElement snapshot, string location)
        {
            // Works on a copy, so adding the Location attribute leaves the caller's element
            // unchanged.
            var copy = new XElement(snapshot);
            copy.SetAttributeValue("Location", location);
            // Files are named Backup-001.xml, Backup-002.xml and so on, and from 1000 the number
            // takes a fourth digit.
            string file = Path.Combine(DirectoryPath, "Backup-" + (++backups).ToString("D3", CultureInfo.InvariantCulture) + ".xml");
            copy.Save(file);
            Log("Backed up " + location + " to " + file);
        }

        private static List<string> RelatedProducts(string upgradeCode)
        {
            var products = new List<string>();
            // Queries indices 0, 1, 2 and so on until MSI reports no more items, normalizing each
            // code through GuidKey.
            for (uint index = 0; ; index++)
            {
                // 39 characters fit a 38-character braced GUID plus the terminating null.
                var product = new StringBuilder(39);
                uint status = MsiEnumRelatedProducts(upgradeCode, 0, index, product);
                // 259 (ERROR_NO_MORE_ITEMS) ends the list; any other failure leaves it unknown.
                if (status == 259) return products;
                if (status != 0) throw new InvalidOperationException("MSI related-product query failed for " + upgradeCode + ": " + status);
                products.Add(RecoveryWorkflow.GuidKey(product.ToString()));
            }
        }

        /// <summary>
        /// The darlin services, and any other service whose image lies under the install root.
        /// </summary>
        private List<string> ApplicationServices()
        {
            // The list starts from the resolver's fixed service names, so those are handled even
            // when no root resolved.
            var names = new List<string>(InstallRootResolver.ServiceNames);
            if (installRoot == null) return names;
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var services = machine.OpenSubKey(ServicesKeyPath))
                if (services != null)
                    foreach (string name in services.GetSubKeyNames())
                        using (var service = services.OpenSubKey(name))
                            if (service != null && !names.Contains(name, StringComparer.OrdinalIgnoreCase)
                                && NewUninstallProcess.ImagePathUnderRoot(service.GetValue("ImagePath") as string, installRoot))
                                names.Add(name);
            return names;
        }

        /// <summary>
        /// Processes running from under the install root, never this process or its ancestors.
        /// </summary>
        private List<int> ApplicationProcesses()
        {
            // The parent of each process is recorded, including processes outside the root, so
            // that the ancestor chain of this process can be walked.
            var parents = new Dictionary<int, int>();
            var underRoot = new List<int>();
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, ExecutablePath FROM Win32_Process"))
            using (var results = searcher.Get())
                foreach (ManagementBaseObject process in results)
                    using (process)
                    {
                        int id = Convert.ToInt32(process["ProcessId"], CultureInfo.InvariantCulture);
                        parents[id] = Convert.ToInt32(process["ParentProcessId"], CultureInfo.InvariantCulture);
                        // Paths are matched only when a root is known, and without a root the
                        // result is empty.
                        if (installRoot != null && NewUninstallProcess.ImagePathUnderRoot(process["ExecutablePath"] as string, installRoot))
                            underRoot.Add(id);
                    }
            int parent;
            // The lookup returns null for an id that is not in the WMI snapshot.
            HashSet<int> keep = NewUninstallPolicy.Ancestors(Process.GetCurrentProcess().Id,
                id => parents.TryGetValue(id, out parent) ? parent : (int?)null);
            return underRoot.Where(id => !keep.Contains(id)).ToList();
        }
    }
}
