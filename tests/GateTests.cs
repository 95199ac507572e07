using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FendeTor.Utilities;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using SellaNo.Shared;
using Xunit;

namespace FendeTor.Tests
{
    public class GateTests
    {
        const ulong GiB = 1024UL * 1024 * 1024;

        [Fact]
        public void PreCheckLogWritesOneFixedLinePerGate()
        {
            // The null entry is skipped, booleans are written as lowercase "true", 15.5 is written
            // with a dot, and a null value is written as "(null)".
            Assert.Equal("Pre-check vm: passed; manufacturer=Acme; hypervisor=true; build=22631; totalGb=15.5; verdict=NoSsd; model=(null)",
                PreCheckLog.Gate("vm", PreCheckLog.Result(true), PreCheckLog.Kv("manufacturer", "Acme"), null, PreCheckLog.Kv("hypervisor", true),
                    PreCheckLog.Kv("build", 22631), PreCheckLog.Kv("totalGb", 15.5), PreCheckLog.Kv("verdict", DiskVerdict.NoSsd), PreCheckLog.Kv("model", (string)null)));
            Assert.Equal("Pre-check memory: skipped (-skipcheckmem)", PreCheckLog.Gate("memory", PreCheckLog.Skipped("-skipcheckmem"), null));
            Assert.Equal("Pre-check disk: blocked; dialog=Wizard_Ssd_NotFound; dialogShown=false; display=None",
                PreCheckLog.Blocked("disk", "Wizard_Ssd_NotFound", false, "None"));
        }

        [Theory]
        [InlineData(new ulong[] { 8, 8 }, null, true, "modules=2; totalGb=16; minimumGb=16")]
        [InlineData(new ulong[] { 8, 4, 2 }, null, false, "modules=3; totalGb=14; minimumGb=16")]
        [InlineData(new ulong[0], null, false, "modules=0; totalGb=0; minimumGb=16")]
        [InlineData(new ulong[] { 32 }, "COMException: no WMI", false, "minimumGb=16; wmi-error=COMException: no WMI")]
        public void MemoryIsSummedOverAllModulesAndAQueryErrorBlocks(ulong[] modulesGb, string error, bool allowed, string detail)
        {
            // The detail lists sizes in GiB. 8 + 8 = 16 meets the 16 GB minimum exactly, while 8 +
            // 4 + 2 = 14 blocks. With no modules the total is 0 and blocks. A query error drops
            // the module figures from the detail and blocks.
            var result = PreCheckLog.EvaluateMemory(modulesGb.Select(gb => gb * GiB), 16, error);
            Assert.Equal(allowed, result.Allowed);
            Assert.Equal(detail, string.Join("; ", result.Detail));
        }

        [Theory]
        [InlineData(LaunchAction.Install, true)]
        [InlineData(LaunchAction.Modify, true)]
        [InlineData(LaunchAction.Repair, true)]
        [InlineData(LaunchAction.UpdateReplace, true)]
        [InlineData(LaunchAction.Uninstall, false)]
        [InlineData(LaunchAction.Layout, false)]
        [InlineData(LaunchAction.Cache, false)]
        [InlineData(LaunchAction.Help, false)]
        public void OnlyActionsThatInstallNeedTheArchitectureCheck(LaunchAction action, bool required)
        {
            // Install, Modify, Repair and UpdateReplace need the check. Uninstall, Layout, Cache
            // and Help are let through without it.
            Assert.Equal(required, InstallationArchitecture.RequiresCheck(action));
        }

        [Fact]
        public void OnlyX64IsSupportedAndAFailedProbeIsUnknown()
        {
            // Of all InstallationCpu values, only X64 passes IsSupported.
            Assert.Equal("X64", string.Join(",",
                Enum.GetValues(typeof(InstallationCpu)).Cast<InstallationCpu>().Where(InstallationArchitecture.IsSupported)));
            var log = new List<string>();
            // No kernel32 here: the probe fails and reads as Unknown instead of throwing.
            Assert.Equal(InstallationCpu.Unknown, InstallationArchitecture.Detect(log.Add));
            Assert.Single(log);
        }

        [Fact]
        public void VirtualizationProbeFailureBecomesTheDiagnostic()
        {
            var log = new List<string>();
            VirtualizationStatus status = VirtualizationCheck.Detect(log.Add);
            Assert.False(status.IsAvailable);
            // The test expects the WMI query to fail where it runs, and the exception text becomes
            // the diagnostic.
            Assert.StartsWith("WMI query failed: ", status.DiagnosticMessage);
            Assert.Contains(status.DiagnosticMessage, log.Single());
        }

        [Fact]
        public void ActivationBlocksWhenNotLicensedAndAnUnreadableStateDoesNot()
        {
            // LicenseStatus 0 gives NotLicensed, which blocks.
            ActivationResult unlicensed = WindowsActivationCheck.Evaluate(() => new[] { new ActivationRow { Name = "Windows", LicenseStatus = 0 } }, null, null, null);
            Assert.Equal((ActivationVerdict.NotLicensed, false), (unlicensed.Verdict, unlicensed.Allowed));
            int queries = 0;
            // A query that always throws is tried MaxAttempts times. The result is then
            // Undetermined, which allows.
            ActivationResult unreadable = WindowsActivationCheck.Evaluate(() => { queries++; throw new InvalidOperationException("WMI unavailable"); }, null, null, null);
            Assert.Equal((ActivationVerdict.Undetermined, true, WindowsActivationCheck.MaxAttempts), (unreadable.Verdict, unreadable.Allowed, queries));
        }

        [Theory]
        [InlineData("22000", false, true, true, true)]
        [InlineData("19045", false, true, false, false)]
        [InlineData("19045", true, true, false, true)]
        [InlineData("", false, false, false, false)]
        [InlineData("22631.1", true, false, false, true)]
        public void BuildVerdictNeedsWindows11UnlessSkipped(string build, bool skip, bool known, bool supported, bool allowed)
        {
            // 22000 is the minimum and passes, while 19045 blocks unless skipped. "" and "22631.1"
            // are not read as builds. An unknown build is allowed only when the skip is requested,
            // and its log line says "unknown".
            WindowsBuildVerdict verdict = WindowsBuildSupport.Evaluate(build, skip);
            Assert.Equal((known, supported, skip, allowed), (verdict.BuildKnown, verdict.Supported, verdict.SkipRequested, verdict.Allowed));
            Assert.StartsWith("Windows build check: build=" + (known ? build : "unknown") + ", minimum=22000", verdict.LogLine);
        }

        [Fact]
        public void BuildCheckWithoutARegistryValueBlocksUnlessSkipped()
        {
            var log = new List<string>();
            // When no build can be read, Check blocks, unless skip is set. The verdict's log line
            // is also the last line logged.
            Assert.False(WindowsBuildSupport.Check(false, log.Add).Allowed);
            WindowsBuildVerdict skipped = WindowsBuildSupport.Check(true, log.Add);
            Assert.True(skipped.Allowed && !skipped.BuildKnown);
            Assert.Equal(skipped.LogLine, log.Last());
        }

        [Theory]
        [InlineData(DiskTier.Base, "50", "200", "300", "250", true, 200)]
        [InlineData(DiskTier.Cuda, "50", "200", "300", "250", true, 300)]
        [InlineData(DiskTier.Rocm, "50", "200", "300", "", true, 200)]
        [InlineData(DiskTier.Base, "", "200", "300", "250", false, 200)]
        [InlineData(DiskTier.Base, "50", "-1", "300", "250", false, -1)]
        [InlineData(DiskTier.Cuda, "50", "200", "lots", "250", false, 0)]
        public void ThresholdsTakeTheTiersDestinationAndRejectUnusableValues(DiskTier tier, string cache, string destination,
            string cuda, string rocm, bool valid, double destinationGb)
        {
            // Base takes the destination value (200). Cuda takes the cuda value (300). Rocm with
            // an empty value falls back to the destination value (200). An empty cache, a negative
            // destination or a non-numeric tier value makes the thresholds invalid, and the
            // expected size is then not checked.
            DiskThresholds thresholds = DiskSpaceCheck.ResolveThresholds(cache, destination, cuda, rocm, tier, "test");
            Assert.Equal(valid, thresholds.Valid);
            if (valid) Assert.Equal((50.0, destinationGb), (thresholds.CacheGb, thresholds.DestinationGb));
        }

        [Theory]
        [InlineData(false, false, null, DiskTier.Base)]
        [InlineData(true, true, null, DiskTier.Cuda)]
        [InlineData(false, true, "", DiskTier.Rocm)]
        [InlineData(true, false, "10", DiskTier.Rocm)]
        [InlineData(true, false, "4", DiskTier.Base)]
        [InlineData(false, false, "11", DiskTier.Cuda)]
        public void GateTierFollowsThePreloadedAiTypeElseTheDetectedGpu(bool nvidia, bool amd, string preloaded, DiskTier tier)
        {
            // A preloaded "10" picks Rocm, "11" picks Cuda and "4" picks Base, whatever the GPU. A
            // null or empty value leaves the choice to the GPU, and Nvidia wins when both GPUs are
            // present.
            Assert.Equal(tier, DiskSpaceCheck.ResolveGateThresholds("50", "200", "300", "250", nvidia, amd, preloaded).Tier);
        }

        static DiskDriveStatus Drive(string name, long free)
        {
            return new DiskDriveStatus { Name = name, FreeGb = free, TotalGb = 1000 };
        }

        static DiskSpaceResult Run(List<string> log, bool systemSsd, params DiskDriveStatus[] drives)
        {
            // E: is a hard disk, F: cannot be probed, U: is a USB stick; the rest are SSDs.
            return DiskSpaceCheck.Check(DiskSpaceCheck.ResolveThresholds("50", "200", "", "", DiskTier.Base, "test"), @"C:\", drives,
                name => name == @"E:\" || (name == @"C:\" && !systemSsd) ? false : name == @"F:\" ? (bool?)null : true,
                name => name == @"F:\" ? null : Tuple.Create(name == @"U:\" ? "Usb" : "Nvme", name == @"U:\"),
                log.Add);
        }

        /// <summary>
        /// The seven dialog texts, in DialogText's parameter order. {0} receives a drive name.
        /// </summary>
        const string Texts = "space|ssd-missing|ssd-short|ssd-short {0}|system {0}|other|no-other";

        static string Dialog(DiskSpaceResult result)
        {
            string[] t = Texts.Split('|');
            // Newlines become "/" so multi-line texts compare on one line. "system C:\//other" is
            // two texts with a blank line between them.
            return DiskSpaceCheck.DialogText(result, t[0], t[1], t[2], t[3], t[4], t[5], t[6]).Replace(Environment.NewLine, "/");
        }

        [Theory]
        [InlineData(300, true, 300, 0, DiskVerdict.Ok, null, "", @"C:\,D:\")]
        [InlineData(40, true, 500, 0, DiskVerdict.SystemCacheShort, "Wizard_SystemDrive_SpaceShort", @"system C:\//other", @"D:\")]
        [InlineData(40, true, 0, 0, DiskVerdict.SystemCacheShort, "Wizard_SystemDrive_SpaceShort", @"system C:\//no-other", "")]
        [InlineData(100, false, 0, 500, DiskVerdict.NoSsd, "Wizard_Ssd_NotFound", "ssd-missing", "")]
        [InlineData(100, false, 150, 0, DiskVerdict.SsdSpaceShort, "Wizard_Ssd_SpaceShort_Drive", @"ssd-short D:\", "")]
        [InlineData(220, true, 0, 0, DiskVerdict.SpaceShort, "Wizard_Space_NotEnough", "space", "")]
        public void DiskVerdictSelectsItsDialogKeyAndText(long systemFree, bool systemSsd, long dFree, long eFree, DiskVerdict verdict,
            string key, string text, string eligible)
        {
            var log = new List<string>();
            var drives = new List<DiskDriveStatus> { Drive(@"C:\", systemFree) };
            if (dFree > 0) drives.Add(Drive(@"D:\", dFree));
            if (eFree > 0) drives.Add(Drive(@"E:\", eFree));
            DiskSpaceResult result = Run(log, systemSsd, drives.ToArray());
            // C: needs 50 + 200 = 250 GB when it is also the destination. So 220 GB free gives
            // SpaceShort, while 40 GB gives SystemCacheShort.
            Assert.Equal((verdict, verdict == DiskVerdict.Ok), (result.Verdict, result.Allowed));
            Assert.Equal(key, DiskSpaceCheck.DialogKey(result));
            Assert.Equal(text, Dialog(result));
            Assert.Equal(eligible, string.Join(",", result.EligibleDrives));
            Assert.All(log, line => Assert.StartsWith("Disk space check: ", line));
        }

        [Fact]
        public void SeveralShortSsdsGetTheGeneralTextAndInvalidThresholdsBlock()
        {
            var log = new List<string>();
            DiskSpaceResult result = Run(log, false, Drive(@"C:\", 100), Drive(@"D:\", 150), Drive(@"G:\", 120));
            // With more than one SSD short of 200 GB, the general key and text are used, and the
            // summary names every drive with its free space.
            Assert.Equal(("Wizard_Ssd_SpaceShort", "ssd-short", @"D:\(150GB free),G:\(120GB free)"),
                (DiskSpaceCheck.DialogKey(result), Dialog(result), result.ShortSsdSummary));

            // Unusable thresholds block even beside a 900 GB SSD. No drives are listed, and the
            // dialog falls back to the general space text.
            DiskSpaceResult invalid = DiskSpaceCheck.Check(DiskSpaceCheck.ResolveThresholds("x", "200", "", "", DiskTier.Base, "test"),
                @"C:\", new[] { Drive(@"D:\", 900) }, _ => true, _ => null, log.Add);
            Assert.Equal((DiskVerdict.InvalidThresholds, false, "space"), (invalid.Verdict, invalid.Allowed, Dialog(invalid)));
            Assert.Empty(invalid.Drives);
        }

        [Fact]
        public void PageListsIneligibleDrivesWithReasonsAndNeverOffersRemovables()
        {
            var log = new List<string>();
            DiskSpaceResult result = Run(log, true, Drive(@"C:\", 220), Drive(@"D:\", 300), Drive(@"E:\", 900), Drive(@"F:\", 900), Drive(@"G:\", 10), Drive(@"U:\", 900));
            // U: is removable, so it is left out of the drive list and only logged. C: at 220 is
            // below 250, G: at 10 is below 200, and D: alone is eligible.
            Assert.Equal(new[] { @"C:\", @"D:\", @"E:\", @"F:\", @"G:\" }, result.Drives.Select(d => d.Name));
            Assert.Equal("BelowSystemReserve,Eligible,NotSsd,ProbeFailed,SpaceShort", string.Join(",", result.Drives.Select(d => d.Reason)));
            Assert.Contains(log, line => line == @"Disk space check: U:\ bus=Usb removable; not offered");

            DiskPageTexts texts = DiskSpaceCheck.BuildPageTexts(result, "warning", "title", "none", "not-ssd", "short", "probe", "removable");
            // The list holds the title, then each ineligible drive with its reason text, and the
            // removable line last. The eligible D: is not listed.
            Assert.Equal(string.Join(Environment.NewLine, "title", @"C:\ short", @"E:\ not-ssd", @"F:\ probe", @"G:\ short", "removable"), texts.List);
            Assert.Equal((true, "warning", true), (texts.HasList, texts.Note, texts.HasNote));
            // The format receives the name, free GB and total GB, in that order.
            Assert.Equal(@"D:\ [300GB free / 1000GB total]", DiskSpaceCheck.OptionLabel("{0} [{1}GB free / {2}GB total]", result.Drives[1]));

            DiskPageTexts none = DiskSpaceCheck.BuildPageTexts(Run(log, true), "warning", "title", "none", "not-ssd", "short", "probe", "removable");
            // With no drives at all there is no list, and the note is the "none" text.
            Assert.Equal((false, "", "none"), (none.HasList, none.List, none.Note));
        }

        [Fact]
        public void KnownHostsReportNeedsAPathAndAPositiveLine()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                Assert.Null(KnownHostsCheck.ReadReport(path));
                // The path is trimmed of surrounding spaces.
                File.WriteAllLines(path, new[] { @" C:\Users\me\.ssh\known_hosts ", "7" });
                KnownHostsReport report = KnownHostsCheck.ReadReport(path);
                Assert.Equal((@"C:\Users\me\.ssh\known_hosts", 7), (report.Path, report.Line));
                // The report needs a second line, a non-empty path and a line number above zero
                // that parses as a number. Anything else reads as null.
                foreach (var bad in new[] { new[] { "only a path" }, new[] { "p", "0" }, new[] { "", "3" }, new[] { "p", "x" } })
                {
                    File.WriteAllLines(path, bad);
                    Assert.Null(KnownHostsCheck.ReadReport(path));
                }
                Assert.EndsWith(Path.Combine(".ssh", "known_hosts"), KnownHostsCheck.DefaultKnownHostsPath());
            }
            finally { File.Delete(path); }
        }
    }
}
