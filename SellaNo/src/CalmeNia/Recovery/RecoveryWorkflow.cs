/*
 * Drives machine-level recovery and uninstall. RecoveryWorkflow steps an IRecoveryOperations
 * implementation through backup, application stop, install-directory removal and per-product
 * uninstall, with idle checks in between. NewUninstallEntry checks its arguments and takes a named
 * mutex. It then runs the uninstall as one logged UninstallSteps step and sends percentages to the
 * pipe named on its command line through UninstallProgressPipe. NewUninstallPolicy and
 * RecoveryDependencyIndex use registry snapshots and indexed registrations to decide whether a
 * bundle or dependent is a leftover, throwing when ownership is unresolved. NewUninstallProcess
 * and PersistedSettings do concrete removals: MSIX packages through PowerShell, directory trees,
 * and named values under one HKLM key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Linq;
using SellaNo.Installer;

namespace CalmeNia.Recovery {
    internal static class RecoveryWorkflow {
        /// <summary>
        /// Calls CheckIdle before each phase and before every product, so a change of state can
        /// stop the run between phases. Backup precedes the stop, and the stop is verified before
        /// the install directory and products are removed. Returns 0 only after the final checks
        /// pass and the bundle registration is removed; exceptions from operations propagate.
        /// </summary>
        internal static int Execute(IRecoveryOperations operations) {
            operations.CheckIdle();
            var products = operations.PrepareAndBackup();
            operations.CheckIdle();
            operations.StopApplication();
            operations.VerifyApplicationStopped();
            operations.CheckIdle();
            operations.TryRemoveInstallDirectory();
            foreach (var product in products) {
                operations.CheckIdle();
                int code = operations.Uninstall(product);
                // Codes 0, 1605 and the reboot-required code continue; any other code is returned
                // at once and later products are not touched.
                if (code != 0 && code != 1605 && code != InstallRecovery.ERROR_SUCCESS_REBOOT_REQUIRED) return code;
                // An accepted code is not trusted on its own: the product must really be absent,
                // or the run fails with the install-failure code.
                if (!operations.IsAbsent(product)) return InstallRecovery.ERROR_INSTALL_FAILURE;
                // Reboot-required ends the loop only after absence is confirmed, and the remaining
                // products, final checks and bundle-registration removal are skipped.
                if (code == InstallRecovery.ERROR_SUCCESS_REBOOT_REQUIRED) return code;
            }
            operations.CheckIdle();
            // Re-confirms that no product remains and that the application has not restarted,
            // before the bundle registration is removed as the very last step.
            operations.VerifyNoProducts();
            operations.VerifyApplicationStopped();
            operations.RemoveBundleRegistration();
            return 0;
        }
        /// <summary>
        /// Accepts only the braced form and returns it upper-cased, e.g.
        /// "{1b4e28ba-2fa1-11d2-883f-0016d3cca427}" becomes
        /// "{1B4E28BA-2FA1-11D2-883F-0016D3CCA427}". Digits-only, parenthesized or malformed input
        /// throws.
        /// </summary>
        internal static string GuidKey(string value) {
            Guid parsed;
            if (!Guid.TryParseExact(value, "B", out parsed)) throw new InvalidOperationException("Unsupported registration identifier: " + value);
            return parsed.ToString("B").ToUpperInvariant();
        }
        /// <summary>
        /// Compares parsed values, so any GUID format and letter case match; a null or unparsable
        /// side gives false instead of throwing.
        /// </summary>
        internal static bool SameGuid(string left, string right) { Guid a, b; return Guid.TryParse(left, out a) && Guid.TryParse(right, out b) && a == b; }
        /// <summary>
        /// Takes either a string or a string array. Any other type becomes a one-element array
        /// holding null, which SameGuid never matches.
        /// </summary>
        internal static bool ContainsGuid(object value, string expected) {
            var values = value as string[] ?? new[] { value as string };
            return values.Any(item => SameGuid(item, expected));
        }
        /// <summary>
        /// Recognizes exactly one folder-removal action. Type and source compare case-sensitively;
        /// the fixed rd command target compares ignoring case.
        /// </summary>
        internal static bool SupportedFolderAction(string type, string source, string target) {
            return type == "3170" && source == "SystemFolder" && string.Equals(target, "cmd.exe /C rd /s /q \"[INSTALLFOLDER_RENVERIO]\"", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Has two roles chosen by factory: Listen makes an inbound server that reads progress, and
    /// Connect makes an outbound client whose writer Report uses. Both roles share Dispose.
    /// </summary>
    internal sealed class UninstallProgressPipe : IDisposable {
        private const string Prefix = "DarlinUninstall-";
        private NamedPipeServerStream server;
        private StreamWriter writer;
        internal string Name { get; private set; }
        internal System.Threading.Tasks.Task Reading { get; private set; }
        internal static UninstallProgressPipe Listen(Action<int> report, Action<string> log) {
            // The name is the prefix plus a 32-hex-digit GUID, the exact shape Connect checks
            // before it connects.
            var holder = new UninstallProgressPipe { Name = Prefix + Guid.NewGuid().ToString("N") };
            try {
                var security = new PipeSecurity();
                // Protecting the ACL without copying inherited rules leaves only the two rules
                // added next: full control for the current user and read/write for local
                // administrators.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                // Allows one instance, inbound only, opened asynchronously so ReadAsync can await
                // the connection without blocking a thread.
                holder.server = new NamedPipeServerStream(holder.Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                // Reading starts at once and ends when the client closes or the server is
                // disposed.
                holder.Reading = holder.ReadAsync(report);
                return holder;
            } catch (Exception ex) {
                holder.Dispose();
                log("Uninstall progress channel unavailable; cleanup will continue: " + ex.Message);
                return null;
            }
        }
        private async System.Threading.Tasks.Task ReadAsync(Action<int> report) {
            try {
                await server.WaitForConnectionAsync().ConfigureAwait(false);
                using (var reader = new StreamReader(server)) {
                    string line; int previous = -1;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null) {
                        int value;
                        if (int.TryParse(line, out value) && value >= 0 && value <= 100 && value > previous) { previous = value; report(value); }
                    }
                }
            } catch (IOException) { } catch (ObjectDisposedException) { } catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Unlike Listen, it never returns null. A missing or malformed name or a failed connection
        /// yields a holder without a writer, so Report does nothing. Identification level lets the
        /// server identify this client but not impersonate it.
        /// </summary>
        internal static UninstallProgressPipe Connect(string name, Action<string> log) {
            var holder = new UninstallProgressPipe();
            Guid parsed;
            if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal) || !Guid.TryParseExact(name.Substring(Prefix.Length), "N", out parsed)) return holder;
            NamedPipeClientStream client = null;
            try {
                client = new NamedPipeClientStream(".", name, PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.Identification);
                // Waits up to 1000 ms for the server; a timeout is handled by the catch below.
                client.Connect(1000);
                holder.writer = new StreamWriter(client) { AutoFlush = true };
            } catch (Exception ex) {
                if (client != null) client.Dispose();
                log("Uninstall progress connection unavailable; cleanup will continue: " + ex.Message);
            }
            return holder;
        }
        /// <summary>
        /// An IOException, such as a closed pipe, disposes the writer, so later reports are dropped
        /// without retrying.
        /// </summary>
        internal void Report(int value) { try { if (writer != null) writer.WriteLine(value); } catch (IOException) { Dispose(); } catch (ObjectDisposedException) { } }
        /// <summary>
        /// Clearing writer makes later Report calls do nothing; the server stream is disposed
        /// whenever it is non-null.
        /// </summary>
        public void Dispose() { try { if (writer != null) writer.Dispose(); } catch (IOException) { } writer = null; if (server != null) server.Dispose(); }
    }

    /// <summary>
    /// Maps completed steps within a percentage band onto overall progress, forwarding only
    /// strictly rising values clamped to 0..100.
    /// </summary>
    internal sealed class UninstallStepProgress {
        private readonly Action<int> report;
        private int start, end, total, completed, last = -1;
        internal UninstallStepProgress(Action<int> report) { this.report = report; }
        /// <summary>
        /// Starts a new band and resets the count. With total 0 it reports end at once, which also
        /// keeps Complete from dividing by zero.
        /// </summary>
        internal void Range(int start, int end, int total) {
            this.start = start; this.end = end; this.total = total; completed = 0;
            Send(total == 0 ? end : start);
        }
        internal void Complete() {
            completed++;
            // Interpolates with integer division, e.g. band 20..60 with total 3 gives 33, 46, 60
            // (40*1/3=13, 40*2/3=26). Extra completions are capped at total, so the value never
            // passes end.
            Send(total == 0 ? end : start + (end - start) * Math.Min(completed, total) / total);
        }
        private void Send(int value) {
            value = Math.Max(0, Math.Min(100, value));
            // Equal or lower values are dropped, so a band starting below the last value stays
            // silent until it passes that value.
            if (value <= last) return;
            last = value;
            // Callback exceptions are swallowed so a progress failure cannot fail the uninstall.
            try { if (report != null) report(value); } catch { }
        }
    }

    /// <summary>
    /// Runs named actions with BEGIN/OK/WARNING log lines and counts failures instead of
    /// propagating them.
    /// </summary>
    internal sealed class UninstallSteps {
        private readonly Action<string> log; private readonly Action completed;
        /// <summary>
        /// Nesting depth of Run calls; the completed callback fires only when the outermost step
        /// finishes.
        /// </summary>
        private int depth;
        internal int Failures { get; private set; }
        internal UninstallSteps(Action<string> log, Action completed = null) { this.log = log; this.completed = completed; }
        internal void Run(string name, Action action) {
            Write("BEGIN " + name);
            depth++;
            try {
                // A failure logs the full exception and increments Failures, and Run returns
                // normally so the caller continues.
                try { action(); Write("OK " + name); }
                catch (Exception ex) { Failures++; Write("WARNING " + name + ": " + ex); }
            } finally {
                depth--;
                if (depth == 0 && completed != null) { try { completed(); } catch { } }
            }
        }
        /// <summary>
        /// Logging errors are swallowed so a failing log sink cannot turn a step into a failure.
        /// </summary>
        internal void Write(string message) { try { log(message); } catch { } }
    }

    internal static class NewUninstallPolicy {
        /// <summary>
        /// True only when the snapshot has exactly three child elements, all Value elements named
        /// EstimatedSize, Resume and Installed (any case, each once). Each must be DWord with one
        /// integer Item: EstimatedSize non-negative, Resume exactly 3, Installed exactly 1. Any
        /// subkey, extra value or other kind returns false.
        /// </summary>
        internal static bool IsStateOnlyBundle(XElement snapshot) {
            var values = snapshot.Elements("Value").ToList();
            var allowed = new HashSet<string>(new[] { "EstimatedSize", "Resume", "Installed" }, StringComparer.OrdinalIgnoreCase);
            if (snapshot.Elements().Count() != 3 || values.Count != 3) return false;
            foreach (var item in values) {
                string name = (string)item.Attribute("Name");
                // Removing the name from allowed both checks it and rejects a second occurrence of
                // the same name.
                if (name == null || !allowed.Remove(name) || (string)item.Attribute("Kind") != "DWord") return false;
                int value;
                if (item.Elements().Count() != 1 || item.Element("Item") == null || !int.TryParse(item.Element("Item").Value, out value)) return false;
                if (name.Equals("EstimatedSize", StringComparison.OrdinalIgnoreCase) && value < 0) return false;
                if (name.Equals("Resume", StringComparison.OrdinalIgnoreCase) && value != 3) return false;
                if (name.Equals("Installed", StringComparison.OrdinalIgnoreCase) && value != 1) return false;
            }
            return allowed.Count == 0;
        }
        /// <summary>
        /// Builds a log summary such as "values=Resume(DWord),Installed(DWord); subkeys=(none)"
        /// that lists names and kinds but no data.
        /// </summary>
        internal static string DescribeKey(XElement snapshot) {
            var values = snapshot.Elements("Value").Select(v => (string)v.Attribute("Name") + "(" + (string)v.Attribute("Kind") + ")").ToList();
            var subkeys = snapshot.Elements("Key").Select(k => (string)k.Attribute("Name")).ToList();
            return "values=" + (values.Count == 0 ? "(none)" : string.Join(",", values)) + "; subkeys=" + (subkeys.Count == 0 ? "(none)" : string.Join(",", subkeys));
        }
        /// <summary>
        /// Reads values through read and accepts the bundle only if every identity value agrees.
        /// The upgrade code and provider key are checked only when present; display name, publisher
        /// and version are required. version is set once parsing succeeds, even if a later check
        /// returns false.
        /// </summary>
        internal static bool TryLegacyBundle(string id, Func<string, object> read, string cacheRoot, out Version version) {
            version = null; Guid parsed;
            if (!Guid.TryParseExact(id, "B", out parsed)) return false;
            object upgrade = read("BundleUpgradeCode");
            if (upgrade != null && !RecoveryWorkflow.ContainsGuid(upgrade, RecoveryState.BundleUpgrade)) return false;
            string provider = read("BundleProviderKey") as string;
            // read is called twice here; a present but non-string provider value gives null, which
            // SameGuid rejects.
            if (read("BundleProviderKey") != null && !RecoveryWorkflow.SameGuid(provider, id)) return false;
            if (!string.Equals(read("DisplayName") as string, RecoveryDependencyIndex.BundleDisplayName, StringComparison.OrdinalIgnoreCase)) return false;
            string publisher = read("Publisher") as string;
            if (publisher != "Wonder AI" && publisher != "LORVATIX TEK.") return false;
            string bundleVersion = read("BundleVersion") as string;
            string displayVersion = read("DisplayVersion") as string;
            if (!Version.TryParse(bundleVersion ?? displayVersion, out version)) return false;
            Version displayParsed;
            if (displayVersion != null && (!Version.TryParse(displayVersion, out displayParsed) || displayParsed != version)) return false;
            string cache = read("BundleCachePath") as string;
            if (string.IsNullOrWhiteSpace(cache) || !Path.IsPathRooted(cache)) return false;
            try {
                // The cached file must sit directly in cacheRoot\{id} (braced lowercase GUID,
                // compared ignoring case) and end in .exe. Path errors reject instead of throwing.
                string expected = Path.GetFullPath(Path.Combine(cacheRoot, parsed.ToString("B")));
                return string.Equals(Path.GetDirectoryName(Path.GetFullPath(cache)), expected, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetExtension(cache), ".exe", StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) { return false; } catch (NotSupportedException) { return false; } catch (PathTooLongException) { return false; }
        }
        /// <summary>
        /// Walks from current through parentOf, current included. It stops at a non-positive id, a
        /// missing parent or a repeat, so a cycle 5→7→5 yields {5,7} instead of looping.
        /// </summary>
        internal static HashSet<int> Ancestors(int current, Func<int, int?> parentOf) {
            var result = new HashSet<int>();
            while (current > 0 && result.Add(current)) {
                int? parent = parentOf(current);
                if (!parent.HasValue) break;
                current = parent.Value;
            }
            return result;
        }
        /// <summary>
        /// Checks existence before and after the backup and ownership check, so a key that
        /// disappears meanwhile is reported absent instead of removed. A key still present but not
        /// approved throws and is kept.
        /// </summary>
        internal static void RemoveDependency(Action backup, Func<bool> exists, Func<bool> approved, Action remove, Action absent) {
            if (!exists()) { absent(); return; }
            backup();
            bool owned = approved();
            if (!exists()) { absent(); return; }
            if (!owned) throw new InvalidOperationException("Dependency ownership changed; existing key retained.");
            remove();
        }
    }

    internal static class NewUninstallEntry {
        /// <summary>
        /// Expects 4 or 5 arguments: args[2] a version, args[3] passed to RunNewUninstall, and an
        /// optional args[4] pipe name; args[0] and args[1] are not read here. Returns 0 only when
        /// the outer step did not fail.
        /// </summary>
        internal static int Run(string[] args) {
            string logPath = Path.Combine(Path.GetTempPath(), "CalmeNia-NewUninstall.log");
            // Each log line is appended with a round-trip timestamp, and write errors are
            // swallowed.
            Action<string> log = message => { try { File.AppendAllText(logPath, DateTime.Now.ToString("O") + " " + message + Environment.NewLine); } catch { } };
            var steps = new UninstallSteps(log); string recoveryDirectory = null; Version version;
            if ((args.Length != 4 && args.Length != 5) || !Version.TryParse(args[2], out version)) return InstallRecovery.ERROR_INVALID_PARAMETER;
            // Connect never returns null, so progress.Report below can always be called.
            var progress = UninstallProgressPipe.Connect(args.Length == 5 ? args[4] : null, steps.Write);
            using (progress) steps.Run("Machine uninstall", delegate {
                                bool acquired;
                                // The mutex is requested as initially owned; acquired is false
                                // when another holder exists, and the step then fails with a
                                // warning instead of running concurrently.
                                using (var mutex = new System.Threading.Mutex(true, RecoveryState.MutexName, out acquired)) {
                                    if (!acquired) throw new InvalidOperationException("Another recovery/uninstall is running; machine cleanup skipped.");
                                    try {
                                        using (var recovery = new InstallRecovery(version, steps.Write)) {
                                            // Assigned before the uninstall runs, so log export
                                            // still happens if RunNewUninstall throws.
                                            recoveryDirectory = recovery.DirectoryPath;
                                            recovery.RunNewUninstall(args[3], progress.Report);
                                        }
                                    } finally { mutex.ReleaseMutex(); }
                                }
                            });
            if (recoveryDirectory == null) steps.Write("Recovery log export skipped; machine uninstall did not start.");
            else RecoveryLogExport.Copy(recoveryDirectory, Path.GetTempPath(), steps.Write);
            steps.Write("New uninstall finished; outer failed steps=" + steps.Failures + ". See component warnings and Recovery.log for residuals.");
            return steps.Failures == 0 ? 0 : InstallRecovery.ERROR_INSTALL_FAILURE;
        }
    }

    internal static class PersistedSettings {
        internal const string KeyPath = @"SOFTWARE\SellaNo";
        internal static readonly string[] ValueNames = { "InstallDestination", "AI_ENV", "NPU", "FirstDarlin", "TAG", "AI_INFERENCE" };
        internal static bool Remove(Action<string> log) {
            if (log == null) log = _ => { };
            try {
                // Opens the 64-bit view explicitly so a 32-bit process clears the same key and not
                // its redirected copy.
                using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var key = view.OpenSubKey(KeyPath, true)) {
                    // A missing key counts as success.
                    if (key == null) { log("HKLM\\" + KeyPath + " is absent; no persisted settings to clear."); return true; }
                    // Passing false ignores names already gone; the remaining names are then
                    // re-read, ignoring case, to confirm removal.
                    foreach (var name in ValueNames) key.DeleteValue(name, false);
                    var survivors = key.GetValueNames().Where(n => ValueNames.Any(v => string.Equals(v, n, StringComparison.OrdinalIgnoreCase))).ToArray();
                    log("Cleared persisted settings; still present=" + (survivors.Length == 0 ? "(none)" : string.Join(",", survivors)));
                    // Other values in the key stay and don't affect the result.
                    return survivors.Length == 0;
                }
            } catch (Exception ex) { log("Failed to clear persisted settings: " + ex.Message); return false; }
        }
    }

    internal static class NewUninstallProcess {
        /// <summary>
        /// The script removes every matching package, continues past single failures, and exits 1
        /// if any removal failed or a package remains. RunProcess then throws, since 1 is not
        /// allowed. allUsers adds -AllUsers to both queries and to the removal.
        /// </summary>
        internal static void RemoveMsix(bool allUsers, Action<string> log) {
            string scope = allUsers ? " -AllUsers" : "";
            string script = "$ErrorActionPreference='Stop'; $failed=$false; $packages=@(Get-AppxPackage -Name sendtodarlin" + scope + "); " +
                "foreach($p in $packages){ try { Remove-AppxPackage -Package $p.PackageFullName" + scope + " -ErrorAction Stop; Write-Output ('Removed '+$p.PackageFullName) } catch { $failed=$true; Write-Output $_ } }; " +
                "if(@(Get-AppxPackage -Name sendtodarlin" + scope + ").Count -gt 0){$failed=$true}; if($failed){exit 1}";
            // The script is passed as Base64 of UTF-16LE text through -EncodedCommand, so no
            // argument quoting is needed; the timeout is 180000 ms.
            RunProcess(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)), 180000, log);
        }

        /// <summary>
        /// Turns a false result from the tree deletion into an IOException so callers see retained
        /// files as a failure.
        /// </summary>
        internal static void DeleteTree(string path, Action<string> log) {
            if (!RecoveryDirectoryCleanup.TryDeleteTree(path, log, true)) throw new IOException("Retained files under " + path);
        }

        /// <summary>
        /// Strips one leading quote and requires root plus a separator, so root C:\App matches
        /// "C:\App\x.exe" but not C:\AppData\x.exe.
        /// </summary>
        internal static bool ImagePathUnderRoot(string pathName, string installRoot) {
            if (string.IsNullOrWhiteSpace(pathName) || string.IsNullOrWhiteSpace(installRoot)) return false;
            string value = pathName.Trim(); if (value.Length > 0 && value[0] == '"') value = value.Substring(1);
            return value.StartsWith(installRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        internal static void RunProcess(string executable, string arguments, int timeout, Action<string> log, params int[] allowed) { CaptureProcess(executable, arguments, timeout, log, allowed); }

        /// <summary>
        /// Starts reading both streams before waiting, so a child filling one pipe cannot stall the
        /// wait. On timeout it kills the process and throws. Exit 0 or any code in allowed passes;
        /// other codes throw.
        /// </summary>
        internal static string CaptureProcess(string executable, string arguments, int timeout, Action<string> log, params int[] allowed) {
            log("Execute: " + executable + " " + arguments);
            using (var process = SellaNo.Shared.EmptyInputProcess.Start(executable, arguments, Path.GetDirectoryName(executable))) {
                var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout)) { try { process.Kill(); process.WaitForExit(5000); } catch (Exception ex) { log(ex.Message); } throw new TimeoutException("Cleanup command timed out: " + executable); }
                // Waits at most 5 s more for output. If a stream is still open, output is skipped
                // with a warning and the method returns an empty string.
                bool drained = System.Threading.Tasks.Task.WaitAll(new[] { stdout, stderr }, 5000);
                if (drained) {
                    if (!string.IsNullOrEmpty(stdout.Result)) log(stdout.Result);
                    if (!string.IsNullOrEmpty(stderr.Result)) log(stderr.Result);
                } else log("WARNING: cleanup output pipe remained open; continuing.");
                log("Exit=" + process.ExitCode);
                if (process.ExitCode != 0 && !allowed.Contains(process.ExitCode)) throw new InvalidOperationException("Cleanup command exit=" + process.ExitCode);
                return drained ? stdout.Result : String.Empty;
            }
        }
    }

    /// <summary>
    /// Indexes uninstall registrations and dependency providers by identity so a dependent can be
    /// classed as orphaned, as a bundle remnant, or still owned.
    /// </summary>
    internal sealed class RecoveryDependencyIndex {
        internal const string BundleDisplayName = "darlin™";
        private readonly Dictionary<string, string> registrations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> providers = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True for an id only while every provider record added for it was machine-scope with the
        /// bundle display name.
        /// </summary>
        private readonly Dictionary<string, bool> bundleRecordsOnly = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps every location per id, while registrations keeps only the last location added.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> registrationLocations = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private void RememberRegistration(string id, string location) {
            id = Identity(id);
            HashSet<string> locations;
            if (!registrationLocations.TryGetValue(id, out locations)) registrationLocations.Add(id, locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            locations.Add(location);
        }
        /// <summary>
        /// Throws if the dependent has a registration location outside allowedLocations or a
        /// provider location outside allowedProviderLocations. When that set is null, any provider
        /// throws.
        /// </summary>
        internal void RequireOnlyStateRemnants(string dependent, ISet<string> allowedLocations, ISet<string> allowedProviderLocations = null) {
            string id = Identity(dependent);
            HashSet<string> registeredLocations, providerLocations;
            if (registrationLocations.TryGetValue(id, out registeredLocations)) foreach (var location in registeredLocations) if (!allowedLocations.Contains(location))
                throw new InvalidOperationException("State-only dependent has another registered owner: " + dependent + "; " + location);
            if (providers.TryGetValue(id, out providerLocations)) foreach (var location in providerLocations) if (allowedProviderLocations == null || !allowedProviderLocations.Contains(location))
                throw new InvalidOperationException("State-only dependent still has an unverified provider: " + dependent + "; " + location);
        }
        /// <summary>
        /// ToString("B") gives lowercase braced text, so a GUID with or without braces maps to one
        /// key; non-GUID strings are kept as given.
        /// </summary>
        private static string Identity(string value) { Guid parsed; return Guid.TryParse(value, out parsed) ? parsed.ToString("B") : value; }
        internal void AddRegistration(string keyName, string providerKey, string location) {
            RememberRegistration(keyName, location);
            // The provider key is indexed as a second identity with the same location, tagged so
            // messages show which value matched.
            if (!string.IsNullOrWhiteSpace(providerKey)) RememberRegistration(providerKey, location + " (BundleProviderKey)");
            registrations[Identity(keyName)] = location;
            if (!string.IsNullOrWhiteSpace(providerKey)) registrations[Identity(providerKey)] = location + " (BundleProviderKey)";
        }
        internal void AddProvider(string keyName, string location) { AddProvider(keyName, location, false, null); }
        internal void AddProvider(string keyName, string location, bool machineScope, string displayName) {
            string id = Identity(keyName);
            HashSet<string> locations;
            if (!providers.TryGetValue(id, out locations)) providers.Add(id, locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            locations.Add(location);
            bool seen;
            bool recordOnly = machineScope && string.Equals(displayName, BundleDisplayName, StringComparison.OrdinalIgnoreCase);
            // ANDs the new record into any earlier flag: the first record sets it, and later ones
            // can only clear it. For example, a machine bundle record followed by a user record
            // gives false.
            bundleRecordsOnly[id] = recordOnly && (!bundleRecordsOnly.TryGetValue(id, out seen) || seen);
        }
        /// <summary>
        /// Only braced GUIDs qualify. Returns true when no registration exists and every provider
        /// record was a machine-wide bundle record.
        /// </summary>
        internal bool IsBundleRemnant(string dependent) {
            Guid parsed; bool recordOnly;
            if (!Guid.TryParseExact(dependent, "B", out parsed)) return false;
            string id = Identity(dependent);
            return !registrations.ContainsKey(id) && bundleRecordsOnly.TryGetValue(id, out recordOnly) && recordOnly;
        }
        /// <summary>
        /// Checks in order: membership in recoveringBundles (raw string, so matching follows that
        /// set's comparer) means not orphan. A non-braced id throws, as does any registration.
        /// Providers make it an orphan only as a bundle remnant and otherwise throw; no records at
        /// all means orphan.
        /// </summary>
        internal bool IsOrphan(string dependent, ISet<string> recoveringBundles, out string reason) {
            if (recoveringBundles.Contains(dependent)) { reason = "bundle included in this recovery"; return false; }
            Guid parsed;
            if (!Guid.TryParseExact(dependent, "B", out parsed)) throw new InvalidOperationException("Unrecognized dependent identifier: " + dependent);
            string id = Identity(dependent);
            string registration; HashSet<string> providerRegistrations;
            if (registrations.TryGetValue(id, out registration)) throw new InvalidOperationException("Dependent " + dependent + " still has an uninstall registration: " + registration);
            if (providers.TryGetValue(id, out providerRegistrations)) {
                if (IsBundleRemnant(dependent)) {
                    reason = "Darlin bundle remnant: only its machine-wide dependency record remains and no uninstall registration exists in any inspected scope";
                    return true;
                }
                throw new InvalidOperationException("Dependent " + dependent + " still has a provider registration (ownership unresolved): " + string.Join(", ", providerRegistrations));
            }
            reason = "no uninstall key, BundleProviderKey owner, or standalone provider found in inspected registry scopes"; return true;
        }
    }
}
