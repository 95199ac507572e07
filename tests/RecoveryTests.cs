/*
 * Tests the recovery tool in two ways. Some tests launch the built CalmeNia.exe as a child process
 * whose TEMP, TMPDIR, HOME and Mono registry path all point into a fresh temp directory. They seed
 * Mono's file-backed registry by writing values.xml files directly, run a verb, then read those
 * files back to see which keys and values went and which backups were written. Other tests call
 * the recovery classes in-process: they drive RecoveryWorkflow through a recording fake, check
 * step progress, the recovery directory and its log export, registry snapshots, and bundle removal
 * against real keys under HKCU. Each test creates GUID-named keys and folders and deletes them in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CalmeNia.Recovery;
using Microsoft.Win32;
using Xunit;

namespace FendeTor.Tests
{
    /// <summary>
    /// Tests share no instance state; every test builds its own directories, keys and fakes, so
    /// they can run in any order.
    /// </summary>
    public class RecoveryTests
    {
        /// <summary>
        /// Both seeded bundles carry this same upgrade code and display name, so only the Publisher
        /// value tells this product's bundle apart from the foreign one.
        /// </summary>
        const string BundleUpgrade = "{AC693919-80DF-4B2A-B7EE-B4653E7E92C1}";
        /// <summary>
        /// Relative key paths ending in a backslash, so a bundle id can be appended directly, e.g.
        /// Uninstall + "{...}".
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string Dependencies = @"SOFTWARE\Classes\Installer\Dependencies\";

        /// <summary>
        /// Locates the built tool from the test output folder. The parent folder's name is taken as
        /// the build configuration (output .../bin/Debug/net48 gives "Debug"); the path then climbs
        /// four levels and descends into SellaNo/bin/&lt;configuration&gt;/net48.
        /// </summary>
        static string CalmeNiaExe
        {
            get
            {
                // Trimming the trailing separator makes DirectoryInfo treat the output folder
                // itself as the last segment, so Parent.Name is the configuration folder.
                string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string configuration = new DirectoryInfo(output).Parent.Name;
                return Path.GetFullPath(Path.Combine(output, "..", "..", "..", "..", "SellaNo", "bin", configuration, "net48", "CalmeNia.exe"));
            }
        }

        /// <summary>
        /// Runs the tool with the given arguments and returns its exit code, handing back
        /// everything it printed. Shell execution is off because stdout redirection requires it.
        /// The TEMP, TMPDIR, HOME and MONO_REGISTRY_PATH overrides keep the child's log file,
        /// registry and home folder inside the test's directory.
        /// </summary>
        static int RunCalmeNia(string arguments, string temp, out string output)
        {
            var start = new ProcessStartInfo(CalmeNiaExe, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TEMP"] = temp;
            start.EnvironmentVariables["TMPDIR"] = temp;
            // Mono's registry: the machine store (HKLM, HKEY_USERS) and the user store stay under temp.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(temp, "registry");
            start.EnvironmentVariables["HOME"] = Path.Combine(temp, "home");
            using (var process = Process.Start(start))
            {
                // Stdout is read to the end before waiting; waiting first could stall the child
                // once the redirected pipe fills.
                output = process.StandardOutput.ReadToEnd();
                // Fails the test if the child has not exited within 120000 ms, i.e. two minutes.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// A GUID-named folder under the system temp path so parallel tests never share one; the
        /// caller must delete it.
        /// </summary>
        static string NewTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "recovery-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The cases are an unknown verb, a version that does not parse, newuninstall without the
        /// SID argument that the full uninstall test passes, and cleanup2 with no path. Each must
        /// end with exit code 87.
        /// </summary>
        [Theory]
        [InlineData("repair 1.2.3")]
        [InlineData("recoverinstall not-a-version")]
        [InlineData("newuninstall 1.2.3")]
        [InlineData("cleanup2")]
        public void CalmeNiaRefusesUnknownVerbsAndWrongArgumentsWith87(string arguments)
        {
            string output;
            // Runs against the shared system temp path instead of a fresh directory.
            Assert.Equal(87, RunCalmeNia(arguments, Path.GetTempPath(), out output));
        }

        [Fact]
        public void CleanupWorkerRefusesARootOutsideTheInstallShape()
        {
            // A bare temp folder does not look like an install folder, so the worker must exit
            // with 1, report the unsupported target and leave the folder in place.
            string temp = NewTempDirectory();
            try
            {
                string output;
                Assert.Equal(1, RunCalmeNia("cleanup2 \"" + temp + "\"", temp, out output));
                Assert.Contains("Unsupported recovery deletion target", output);
                Assert.True(Directory.Exists(temp));
            }
            finally { Directory.Delete(temp, true); }
        }

        /// <summary>A key as Mono's registry keeps it: a lower-case folder with its values in values.xml.</summary>
        static string KeyFolder(string hive, string path) => Path.Combine(hive, path.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// Writes one registry key as Mono stores it, from alternating name/value arguments. A
        /// string[] becomes a string-array value with one string child per item; anything else
        /// becomes a string value whose text is the object. For example, ("A", "1", "B", new[] {
        /// "x" }) writes two value elements. The file is overwritten on each call, so seeding a key
        /// twice keeps only the last call's values.
        /// </summary>
        static void Seed(string hive, string path, params object[] namesAndValues)
        {
            var values = new XElement("values");
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                object data = namesAndValues[i + 1];
                values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", data is string[] ? "string-array" : "string"),
                    data is string[] ? ((string[])data).Select(item => new XElement("string", item)) : data));
            }
            Directory.CreateDirectory(KeyFolder(hive, path));
            values.Save(Path.Combine(KeyFolder(hive, path), "values.xml"));
        }

        /// <summary>
        /// Returns the value names of a seeded key in file order, so the assertions can check
        /// exactly which values survived.
        /// </summary>
        static IEnumerable<string> ValueNames(string hive, string path) =>
            XElement.Load(Path.Combine(KeyFolder(hive, path), "values.xml")).Elements("value").Select(value => (string)value.Attribute("name"));

        /// <summary>
        /// Seeds a machine and a per-user hive and runs newuninstall with a SID. This product's
        /// settings values, legacy bundle entry, dependency record, package cache folder,
        /// last-apply key and RunOnce resume entry must go. The foreign bundle, the Unrelated value
        /// and the Other RunOnce entry must stay, and each removed key needs a backup.
        /// </summary>
        [Fact]
        public void NewUninstallRemovesThisProductsStateAndKeepsASnapshotOfEachRemovedKey()
        {
            const string Sid = "S-1-5-21-1", RunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
            string temp = NewTempDirectory();
            // The user hive folder is the SID lower-cased by KeyFolder, e.g. Users/s-1-5-21-1,
            // which matches how the tool will look it up.
            string machine = Path.Combine(temp, "registry", "LocalMachine"), user = KeyFolder(Path.Combine(temp, "registry", "Users"), Sid);
            string legacy = "{" + Guid.NewGuid() + "}", foreign = "{" + Guid.NewGuid() + "}";
            // This cache folder is under the real CommonApplicationData, not under temp, so the
            // finally block must delete it separately if the tool leaves it behind.
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache", legacy);
            string backup = null;
            // Every persisted setting name gets the value "1", and "Unrelated" is added as a value
            // the tool must not touch.
            Seed(machine, PersistedSettings.KeyPath, PersistedSettings.ValueNames.SelectMany(name => new object[] { name, "1" }).Concat(new[] { "Unrelated", "kept" }).ToArray());
            // The two bundles differ only in Publisher; both point their BundleCachePath at
            // setup.exe in the legacy cache folder.
            foreach (var bundle in new[] { legacy, foreign })
                Seed(machine, Uninstall + bundle, "BundleUpgradeCode", new[] { BundleUpgrade }, "DisplayName", "darlin™", "BundleVersion", "1.0.0.0",
                    "Publisher", bundle == legacy ? "Wonder AI" : "Someone Else", "BundleCachePath", Path.Combine(cache, "setup.exe"));
            Seed(machine, Dependencies + legacy, "DisplayName", "darlin™");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "setup.exe"), "exe");
            // A last-apply record under the user's hive, which the tool must remove as resume
            // state of this product.
            Seed(user, SellaNo.Installer.ResumeGate.LastApplyKeyPath, "Status", "0x80070643");
            // RunOnce keeps both a resume entry, which must be removed, and an unrelated entry,
            // which must stay.
            Seed(user, RunOnce, "SellaNoResumeInstall", "\"C:\\Setup\\darlin.exe\" /resumeinstall", "Other", "other.exe");
            try
            {
                string output;
                // Arguments are verb, version and the SID of the user hive to clean.
                Assert.Equal(0, RunCalmeNia("newuninstall 1.2.3 " + Sid, temp, out output));
                string log = File.ReadAllText(Path.Combine(temp, "CalmeNia-NewUninstall.log"));
                // The backup folder is found from the log: the text after "backup directory " (17
                // characters) on the first line containing it. Trim removes any carriage return
                // left by CRLF line ends.
                backup = log.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("backup directory "))
                    .Select(line => line.Substring(line.IndexOf("backup directory ") + 17)).First();

                // Only the named settings values are removed; the settings key itself stays with
                // its unrelated value.
                Assert.Equal(new[] { "Unrelated" }, ValueNames(machine, PersistedSettings.KeyPath));
                Assert.False(Directory.Exists(KeyFolder(machine, Uninstall + legacy)));
                Assert.False(Directory.Exists(KeyFolder(machine, Dependencies + legacy)));
                Assert.False(Directory.Exists(cache));
                Assert.True(Directory.Exists(KeyFolder(machine, Uninstall + foreign)));
                Assert.False(Directory.Exists(KeyFolder(user, SellaNo.Installer.ResumeGate.LastApplyKeyPath)));
                Assert.Equal(new[] { "Other" }, ValueNames(user, RunOnce));
                // Each backup file's root Location attribute names the key it saved. The
                // comparison ignores case, and the user key is written with the HKU\<sid> prefix.
                var saved = Directory.GetFiles(backup, "Backup-*.xml").Select(file => (string)XElement.Load(file).Attribute("Location")).ToList();
                foreach (string removed in new[] { "HKLM\\" + PersistedSettings.KeyPath, "HKLM\\" + Uninstall + legacy, "HKLM\\" + Dependencies + legacy,
                    "HKU\\" + Sid + "\\" + SellaNo.Installer.ResumeGate.LastApplyKeyPath })
                    Assert.Contains(removed, saved, StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                // The temp tree, the cache folder and the backup folder are separate locations, so
                // each is removed on its own, even after a failed assertion.
                Directory.Delete(temp, true);
                if (Directory.Exists(cache)) Directory.Delete(cache, true);
                if (backup != null) Directory.Delete(backup, true);
            }
        }

        /// <summary>
        /// Records every call as a short word in the order made. PrepareAndBackup returns the two
        /// products "A" and "B"; Uninstall returns the code set in Codes for a product, or 0;
        /// IsAbsent is true unless the product is in Present. Codes and Present are initialized
        /// fields, so object initializers in the tests add entries to them.
        /// </summary>
        sealed class Operations : IRecoveryOperations
        {
            public readonly List<string> Calls = new List<string>();
            public Dictionary<string, int> Codes = new Dictionary<string, int>();
            public HashSet<string> Present = new HashSet<string>();
            public void CheckIdle() { Calls.Add("idle"); }
            public IList<string> PrepareAndBackup() { Calls.Add("prepare"); return new[] { "A", "B" }; }
            public void StopApplication() { Calls.Add("stop"); }
            public void TryRemoveInstallDirectory() { Calls.Add("directory"); }
            public int Uninstall(string productCode) { Calls.Add("uninstall " + productCode); return Codes.TryGetValue(productCode, out int code) ? code : 0; }
            public bool IsAbsent(string productCode) { Calls.Add("absent " + productCode); return !Present.Contains(productCode); }
            public void VerifyNoProducts() { Calls.Add("noproducts"); }
            public void VerifyApplicationStopped() { Calls.Add("stopped"); }
            public void RemoveBundleRegistration() { Calls.Add("bundle"); }
        }

        [Fact]
        public void WorkflowRunsEveryStepInOrderAndRemovesTheBundleLast()
        {
            // A returns 1605, and the expected call list shows the run still continues to B.
            var operations = new Operations { Codes = { ["A"] = 1605 } };
            Assert.Equal(0, RecoveryWorkflow.Execute(operations));
            // An "idle" check comes before each stage and before each product. "stopped" is
            // checked right after stopping and again before the bundle registration is removed,
            // which comes last.
            Assert.Equal(new[] { "idle", "prepare", "idle", "stop", "stopped", "idle", "directory",
                "idle", "uninstall A", "absent A", "idle", "uninstall B", "absent B",
                "idle", "noproducts", "stopped", "bundle" }, operations.Calls);
        }

        /// <summary>
        /// With 1603, the run stops right after uninstalling A, without an absence check. With
        /// 3010, it checks absence and then returns 3010. With 0 but A still present, it returns
        /// 1603 after the absence check. B is never uninstalled in any case.
        /// </summary>
        [Theory]
        [InlineData(1603, false, 1603, "uninstall A")]
        [InlineData(3010, false, 3010, "absent A")]
        [InlineData(0, true, 1603, "absent A")]
        public void WorkflowStopsAtTheFirstFailedOrRebootingProduct(int code, bool present, int expected, string last)
        {
            var operations = new Operations { Codes = { ["A"] = code } };
            if (present) operations.Present.Add("A");
            Assert.Equal(expected, RecoveryWorkflow.Execute(operations));
            Assert.Equal(last, operations.Calls.Last());
        }

        [Fact]
        public void StepProgressAdvancesOncePerOuterStepAndCountsFailures()
        {
            var sent = new List<int>();
            // Complete from the meter is handed to UninstallSteps as its step-finished callback,
            // so progress reports come from steps.Run.
            var meter = new UninstallStepProgress(sent.Add);
            var lines = new List<string>();
            var steps = new UninstallSteps(lines.Add, meter.Complete);
            // Range(10, 90, 4) spreads four steps across 10 to 90: (90 - 10) / 4 = 20 points per
            // step.
            meter.Range(10, 90, 4);
            // A nested Run must not advance progress; only outer steps count.
            steps.Run("one", () => steps.Run("nested", () => { }));
            // Run catches the exception, counts it in Failures and logs a WARNING line with the
            // step name and the exception text, and later steps still run.
            steps.Run("two", () => { throw new InvalidOperationException("boom"); });
            steps.Run("three", () => { });
            steps.Run("four", () => { });
            // A fifth step beyond the declared four adds no report past 90, so the expected list
            // stays at five values 20 apart.
            steps.Run("extra", () => { });
            Assert.Equal(new[] { 10, 30, 50, 70, 90 }, sent);
            Assert.Equal(1, steps.Failures);
            Assert.Contains(lines, line => line.StartsWith("WARNING two: System.InvalidOperationException: boom"));
        }

        [Fact]
        public void RecoveryDirectoryKeepsItsLogAndExportsRecoveryAndMsiLogs()
        {
            var messages = new List<string>();
            string temp = NewTempDirectory();
            string directory;
            // Creating InstallRecovery makes a SellaNo-Recovery-* folder under
            // CommonApplicationData with a Recovery.log. Failure records the exception, and the
            // message sink is expected to get two lines in total.
            using (var recovery = new InstallRecovery(new Version(1, 2, 3), messages.Add))
            {
                directory = recovery.DirectoryPath;
                recovery.Failure(new InvalidOperationException("broken"));
            }
            try
            {
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetDirectoryName(directory));
                Assert.StartsWith("SellaNo-Recovery-", Path.GetFileName(directory));
                string log = File.ReadAllText(Path.Combine(directory, "Recovery.log"));
                Assert.Contains("Recovery for version 1.2.3", log);
                Assert.Contains("FAILED: System.InvalidOperationException: broken", log);
                Assert.Equal(2, messages.Count);

                // An MSI log named "<product code>-uninstall.log" and a backup file are placed
                // beside Recovery.log to test which files Copy exports.
                File.WriteAllText(Path.Combine(directory, "{B8CB3C30-5D38-4312-B52D-EC5826041D32}-uninstall.log"), "msi");
                File.WriteAllText(Path.Combine(directory, "Backup-001.xml"), "<Key/>");
                // Copy exports only logs, renamed with a CalmeNia-NewUninstall prefix: the MSI log
                // keeps its product code in the new name, and the Backup XML is not exported.
                var names = RecoveryLogExport.Copy(directory, temp, _ => { });
                Assert.Equal(new[] { "CalmeNia-NewUninstall-msi-{B8CB3C30-5D38-4312-B52D-EC5826041D32}.log", "CalmeNia-NewUninstall-recovery.log" },
                    names.OrderBy(name => name, StringComparer.Ordinal));
                Assert.Equal("msi", File.ReadAllText(Path.Combine(temp, names.First(name => name.Contains("-msi-")))));
            }
            finally
            {
                Directory.Delete(directory, true);
                Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void SnapshotRecordsEveryValueKindAndSubkeyInThePolicyShape()
        {
            // A GUID-named key under HKCU keeps this test apart from others and from real
            // settings.
            string path = @"Software\FendeTorTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(path))
                {
                    key.SetValue("Installed", 1, RegistryValueKind.DWord);
                    key.SetValue("Resume", 3, RegistryValueKind.DWord);
                    key.SetValue("EstimatedSize", 12, RegistryValueKind.DWord);
                    // A key holding only the Installed, Resume and EstimatedSize DWORDs counts as
                    // a state-only bundle registration.
                    XElement stateOnly = InstallRecovery.Snapshot(key, "{1}");
                    Assert.True(NewUninstallPolicy.IsStateOnlyBundle(stateOnly));

                    key.SetValue("Codes", new[] { "a", "b" }, RegistryValueKind.MultiString);
                    key.SetValue("Data", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                    key.CreateSubKey("Child").Dispose();
                    // After adding a multi-string value, a binary value and a subkey, the snapshot
                    // must no longer count as state-only.
                    XElement full = InstallRecovery.Snapshot(key, "{1}");
                    Assert.False(NewUninstallPolicy.IsStateOnlyBundle(full));
                    // Multi-string values are saved as one Item element per string, in order.
                    Assert.Equal(new[] { "a", "b" }, full.Elements("Value").Single(v => (string)v.Attribute("Name") == "Codes").Elements("Item").Select(i => i.Value));
                    Assert.Equal("MultiString", (string)full.Elements("Value").Single(v => (string)v.Attribute("Name") == "Codes").Attribute("Kind"));
                    // Binary data is saved as base64: bytes 1, 2, 3 give "AQID".
                    Assert.Equal("AQID", full.Elements("Value").Single(v => (string)v.Attribute("Name") == "Data").Element("Item").Value);
                    // Subkeys become nested Key elements. The name is compared lower-cased, so its
                    // case in the snapshot does not matter.
                    Assert.Equal("child", ((string)full.Element("Key").Attribute("Name")).ToLowerInvariant());
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(path, false); }
        }

        [Fact]
        public void BundleRemovalTakesLegacyAndStateOnlyRegistrationsOfThisBundleOnly()
        {
            // legacy is this product's bundle (matching publisher) and foreign shares its upgrade
            // code under another publisher. remnant and unknownState are state-only entries; only
            // remnant has a dependency record with this product's display name.
            string legacy = "{" + Guid.NewGuid() + "}", foreign = "{" + Guid.NewGuid() + "}";
            string remnant = "{" + Guid.NewGuid() + "}", unknownState = "{" + Guid.NewGuid() + "}";
            string path = @"Software\FendeTorTests\" + Guid.NewGuid().ToString("N");
            string cacheRoot = NewTempDirectory();
            // The cache folder uses the lower-cased bundle id, the form
            // BundleCacheCleanup.Directory produces.
            string cache = Path.Combine(cacheRoot, legacy.ToLowerInvariant());
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "setup.exe"), "exe");
            InstallRecovery recovery = null;
            try
            {
                using (var root = Registry.CurrentUser.CreateSubKey(path))
                {
                    foreach (var bundle in new[] { legacy, foreign })
                        using (var key = root.CreateSubKey(Uninstall + bundle))
                        {
                            key.SetValue("BundleUpgradeCode", new[] { BundleUpgrade }, RegistryValueKind.MultiString);
                            key.SetValue("DisplayName", "darlin™");
                            key.SetValue("Publisher", bundle == legacy ? "Wonder AI" : "Someone Else");
                            key.SetValue("BundleVersion", "1.0.0.0");
                            key.SetValue("BundleCachePath", Path.Combine(cache, "setup.exe"));
                        }
                    foreach (var bundle in new[] { remnant, unknownState })
                        using (var key = root.CreateSubKey(Uninstall + bundle))
                        {
                            key.SetValue("EstimatedSize", 5, RegistryValueKind.DWord);
                            key.SetValue("Resume", 3, RegistryValueKind.DWord);
                            key.SetValue("Installed", 1, RegistryValueKind.DWord);
                        }
                    using (var record = root.CreateSubKey(Dependencies + remnant))
                        record.SetValue("DisplayName", "darlin™");
                    // legacy's dependency record lists remnant as a dependent; both records must
                    // be removed.
                    root.CreateSubKey(Dependencies + legacy + @"\Dependents\" + remnant).Dispose();

                    recovery = new InstallRecovery(new Version(1, 0), _ => { });
                    // The root key stands in for a hive, and "HKCU" is the label it is recorded
                    // under.
                    recovery.RemoveBundles(new[] { root }, "HKCU", cacheRoot, true);

                    Func<string, bool> exists = sub => { using (var key = root.OpenSubKey(sub)) return key != null; };
                    Assert.False(exists(Uninstall + legacy));
                    Assert.False(exists(Uninstall + remnant));
                    Assert.True(exists(Uninstall + foreign));
                    Assert.True(exists(Uninstall + unknownState));
                    Assert.False(exists(Dependencies + remnant));
                    Assert.False(exists(Dependencies + legacy));
                    Assert.False(Directory.Exists(cache));
                    var backups = Directory.GetFiles(recovery.DirectoryPath, "Backup-*.xml").Select(file => XElement.Load(file)).ToList();
                    // Four backups are expected: legacy and remnant each lose both an Uninstall
                    // key and a Dependencies key. Only the last path segment of each saved name is
                    // compared.
                    Assert.Equal(new[] { legacy, remnant, legacy, remnant }.OrderBy(n => n),
                        backups.Select(b => (string)b.Attribute("Name")).Select(n => n.Substring(n.LastIndexOf('\\') + 1)).OrderBy(n => n));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
                Directory.Delete(cacheRoot, true);
                // The recovery object is disposed before its folder is deleted.
                if (recovery != null) { recovery.Dispose(); Directory.Delete(recovery.DirectoryPath, true); }
            }
        }
    }
}
