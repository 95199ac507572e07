/*
 * Checks pure decision and formatting functions of the preload and resume code. They cover preload
 * policy parsing, the preload gate's check order, preload media paths and the manifest JSON, and
 * uninstall outcomes with their page keys. They also cover the resume gate and the last-apply
 * record stored as registry values, install lane and cloud URL selection, the first-run step plan,
 * OneApi part checks and the first-run log upload texts. Inputs are plain strings, numbers and
 * delegates that stand in for environment and registry lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SellaNo.Installer;
using SellaNo.Shared;
using Xunit;

namespace FendeTor.Tests
{
    public class PreloadAndResumeTests
    {
        /// <summary>
        /// The manifest's first two required keys with no closing brace. Rows append the remaining
        /// keys.
        /// </summary>
        const string Head = "{\"bundleVersion\":\"1\",\"requiredPodmanVersion\":\"5\"";
        const string Time = "2024-03-05T06:07:08Z";
        /// <summary>
        /// The literal is above int.MaxValue, so unchecked is needed to keep its bits as a negative
        /// int.
        /// </summary>
        const int Fail = unchecked((int)0x80070642);

        [Theory]
        [InlineData("1", true)]
        [InlineData(" TRUE ", true)]
        [InlineData("Yes", true)]
        [InlineData("on", false)]
        [InlineData(null, false)]
        public void PolicyReadsOnlyOneTrueOrYesAsTruthy(string value, bool expected)
        {
            // Values are trimmed and compared without case: "1", " TRUE " and "Yes" are truthy,
            // while "on" and null are not.
            var policy = PreloadPolicy.Read(n => n == "PRELOAD_INSTALL" ? value : null, new string[0]);
            Assert.Equal(expected, policy.Preload);
            // The same rule applies to a NAME=value argument, and a null variable lookup is
            // allowed.
            Assert.Equal(expected, PreloadPolicy.Read(null, new[] { "NO_OUTBOUND=" + value }).NoOutbound);
        }

        [Fact]
        public void PolicyArgumentsOutrankVariablesAndLastOccurrenceWins()
        {
            // The variables alone would give skipLogin=1 and noOutbound=0.
            Func<string, string> vars = n => n == "SKIP_LOGIN" ? "1" : n == "NO_OUTBOUND" ? "0" : null;
            // "skip_login=0" overrides the variable despite its lower-case name. NO_OUTBOUND=1
            // overrides 0, and the later "no" wins over "1". "=1" has no name, and "-debug" is not
            // a silence switch.
            var policy = PreloadPolicy.Read(vars, new[]
            {
                "PRELOAD_INSTALL=1", "skip_login=0", "NO_OUTBOUND=1",
                "SKIP_WINDOWS_ACTIVATION_CHECK=1", "SKIP_WINDOWS_ACTIVATION_CHECK=no", "=1", "-debug",
            });
            // PRELOAD_INSTALL=1 as an argument does not count: preload comes only from the variable.
            Assert.Equal("Preload policy: preload=0, skipActivation=0, skipLogin=0, noOutbound=1, silenceSwitch=0", policy.LogLine());
            // Here preload comes from the variable, the variables set skipLogin and noOutbound,
            // and "-q" counts as a silence switch.
            Assert.Equal("Preload policy: preload=1, skipActivation=0, skipLogin=1, noOutbound=0, silenceSwitch=1",
                PreloadPolicy.Read(n => n == "PRELOAD_INSTALL" ? "1" : vars(n), new[] { "-q" }).LogLine());
        }

        [Theory]
        [InlineData("/Q", true)]
        [InlineData("/quiet=1", false)]
        [InlineData("", false)]
        public void PolicyDetectsOnlyExactSilenceSwitches(string arg, bool expected)
        {
            // "/Q" matches, but "/quiet=1" with a value and an empty string do not.
            Assert.Equal(expected, PreloadPolicy.IsSilenceSwitch(arg));
            Assert.Equal(expected, PreloadPolicy.Read(null, new[] { "x.exe", arg }).SilenceSwitchSeen);
        }

        [Theory]
        [InlineData("PRELOAD_INSTALL", false, true)]
        [InlineData("preload_install", true, true)]
        [InlineData("SUPPLIER", false, false)]
        [InlineData("supplier", true, true)]
        [InlineData("ai_env", true, true)]
        [InlineData("DiskSizeCache", true, false)]
        [InlineData(null, true, false)]
        public void ProtectedVariablesDependOnPreload(string name, bool preload, bool expected)
        {
            // Per the rows, PRELOAD_INSTALL is protected even without preload. "SUPPLIER" is not
            // protected without preload, while "supplier" and "ai_env" are protected with it.
            // "DiskSizeCache" and null are never protected.
            Assert.Equal(expected, PreloadPolicy.IsProtectedVariable(name, preload));
        }

        [Theory]
        [InlineData(false, DiskVerdict.SpaceShort, true, 41)]
        [InlineData(true, DiskVerdict.SpaceShort, true, 42)]
        [InlineData(true, DiskVerdict.SystemCacheShort, false, 42)]
        [InlineData(true, DiskVerdict.InvalidThresholds, false, 42)]
        [InlineData(true, DiskVerdict.NoSsd, true, 43)]
        [InlineData(true, DiskVerdict.SsdSpaceShort, false, 0)]
        [InlineData(true, DiskVerdict.Ok, false, 0)]
        public void GateChecksBuildThenDiskThenRestart(bool build, DiskVerdict disk, bool restart, int expected)
        {
            // A failed build gives 41 before the disk is considered. SpaceShort, SystemCacheShort
            // and InvalidThresholds give 42 even with a restart pending. NoSsd and SsdSpaceShort
            // pass the disk check, so a pending restart then gives 43, and otherwise the result is
            // 0.
            Assert.Equal(expected, PreloadGate.Decide(build, disk, restart));
            // DiskPasses is false exactly for the rows that expect 42. A failed build makes the
            // right side true regardless of the disk.
            Assert.Equal(expected != 42, !build || PreloadGate.DiskPasses(disk));
        }

        [Theory]
        [InlineData("\"E:/media/\"", "E:\\media")]
        [InlineData("  E:  ", "E:\\")]
        [InlineData("\\\\srv\\share\\", "\\\\srv\\share")]
        [InlineData("\"\"", null)]
        public void NormalizeRootStripsQuotesAndTrailingSeparators(string path, string expected)
        {
            // Quotes and spaces are removed, '/' becomes '\', and a trailing separator is dropped.
            // A bare drive keeps its "\" ("E:\"), and an empty quoted value gives null.
            Assert.Equal(expected, PreloadLayout.NormalizeRoot(path));
        }

        [Fact]
        public void RootFromHelperPathNeedsFirstrunFolderAndSameRootNeedsBothRoots()
        {
            var root = Path.Combine(Path.GetTempPath(), "media");
            var helper = " " + Path.Combine(root, "FirstRun", "CalmeNia.exe");
            // The root is the folder holding a "FirstRun" folder that contains the helper. The
            // leading space is trimmed, and the result equals the normalized root.
            Assert.Equal(PreloadLayout.NormalizeRoot(root), PreloadLayout.RootFromHelperPath(helper));
            Assert.Null(PreloadLayout.RootFromHelperPath(Path.Combine(root, "other", "CalmeNia.exe")));
            Assert.Null(PreloadLayout.RootFromHelperPath(" "));

            // Both sides are normalized and compared without case. A null or blank side never
            // matches.
            Assert.True(PreloadLayout.SameRoot("e:/Media/", "\"E:\\media\""));
            Assert.False(PreloadLayout.SameRoot("E:\\a", "E:\\b"));
            Assert.False(PreloadLayout.SameRoot(null, " "));
        }

        [Fact]
        public void SupplierAiEnvAndUrlValidatorsAcceptOnlyTheirFormats()
        {
            // 9 + 23 = 32 characters of letters, digits, '_' and '-' pass. 33 characters or a
            // non-ASCII letter fail.
            Assert.True(PreloadLayout.IsSupplierName("Acme_Co-1" + new string('a', 23)));
            Assert.False(PreloadLayout.IsSupplierName(new string('a', 33)));
            Assert.False(PreloadLayout.IsSupplierName("Acmé"));

            // "042" passes, while four digits or a letter fail.
            Assert.True(PreloadLayout.IsAiEnvValue("042"));
            Assert.False(PreloadLayout.IsAiEnvValue("1234"));
            Assert.False(PreloadLayout.IsAiEnvValue("4a"));

            // An empty URL is accepted as "none", null is not, an ftp scheme is rejected, and so
            // is an embedded quote.
            Assert.True(PreloadLayout.IsManifestUrl(""));
            Assert.True(PreloadLayout.IsManifestUrl("https://one.example/api"));
            Assert.False(PreloadLayout.IsManifestUrl(null));
            Assert.False(PreloadLayout.IsManifestUrl("ftp://one.example"));
            Assert.False(PreloadLayout.IsManifestUrl("https://one.example/\"x"));
        }

        [Fact]
        public void ManifestRoundTripsAndFillsDefaults()
        {
            var url = "https://logs.example/p?a=1&b=2";
            // An empty aiEnv is written as the default "4" and a null oneApiBaseUrl as "". Keys
            // come out in a fixed order, and the URL's '?' and '&' are written verbatim.
            var json = PreloadLayout.ManifestJson("1", "5", "A", "", null, url);
            Assert.Equal(Head + ",\"supplier\":\"A\",\"aiEnv\":\"4\",\"oneApiBaseUrl\":\"\",\"logPresignUrl\":\"" + url + "\"}", json);
            Assert.True(PreloadLayout.TryReadManifest(json, out var b, out var p, out var s, out var env, out var api, out var log));
            Assert.Equal(new[] { "1", "5", "A", "4", "", url }, new[] { b, p, s, env, api, log });

            // A three-key manifest, keys in any order with whitespace, reads the optional values as defaults.
            var legacy = " { \"supplier\" : \"A\" ,\"requiredPodmanVersion\":\"5\", \"bundleVersion\":\"1\" } \n";
            // A manifest with only the three original keys, in another order and with whitespace,
            // reads with aiEnv "4" and empty URLs.
            Assert.True(PreloadLayout.TryReadManifest(legacy, out b, out p, out s, out env, out api, out log));
            Assert.Equal(new[] { "1", "5", "A", "4", "", "" }, new[] { b, p, s, env, api, log });
        }

        [Fact]
        public void ManifestWriterRejectsEmptyRequiredAndUnescapableValues()
        {
            // Returns the ParamName of the ArgumentException that the action must throw.
            Func<Action, string> param = a => Assert.Throws<ArgumentException>(a).ParamName;
            // The rows reject an empty required value, a quote, a backslash in the six-argument
            // overload, and a newline.
            Assert.Equal("bundleVersion", param(() => PreloadLayout.ManifestJson("", "5", "A")));
            Assert.Equal("supplier", param(() => PreloadLayout.ManifestJson("1", "5", "A\"B")));
            Assert.Equal("aiEnv", param(() => PreloadLayout.ManifestJson("1", "5", "A", "4\\", "", "")));
            Assert.Equal("oneApiBaseUrl", param(() => PreloadLayout.ManifestJson("1", "5", "A", "4", "x\ny", "")));
        }

        [Theory]
        [InlineData("")]
        [InlineData(Head + "}")]
        [InlineData("{\"bundleVersion\":\"\",\"requiredPodmanVersion\":\"5\",\"supplier\":\"A\"}")]
        [InlineData(Head + ",\"supplier\":\"A\",\"extra\":\"x\"}")]
        [InlineData(Head + ",\"supplier\":\"A\",\"supplier\":\"B\"}")]
        [InlineData(Head + ",\"supplier\":\"A\\\"B\"}")]
        [InlineData(Head + ",\"supplier\":\"A\"} x")]
        public void ManifestReaderRejectsMalformedAndLeavesOutputsNull(string json)
        {
            // The rows are: empty text, missing supplier, empty required value, unknown key,
            // duplicate key, an escaped quote and text after the object. On any failure all six
            // outputs are null.
            Assert.False(PreloadLayout.TryReadManifest(json, out var b, out var p, out var s, out var env, out var api, out var log));
            Assert.All(new[] { b, p, s, env, api, log }, Assert.Null);
        }

        // kind: 0 Completed, 1 ElevationDeclined, 2 Incomplete
        [Theory]
        [InlineData(true, false, false, 0, 0)]
        [InlineData(true, true, false, 1, 1602)]
        [InlineData(false, true, true, 1, 1602)]
        [InlineData(true, false, true, 2, 1603)]
        [InlineData(false, false, false, 2, 1603)]
        public void UninstallClassifiesDeclinedFirstAndMapsExitCodes(bool helper, bool declined, bool remains, int kind, int exit)
        {
            // Declined wins even with no helper and files remaining. Completed needs the helper
            // and nothing remaining; every other case is Incomplete. The kinds map to exit codes
            // 0, 1602 and 1603.
            var outcome = UninstallOutcome.Classify(helper, declined, remains);
            Assert.Equal((UninstallOutcomeKind)kind, outcome);
            Assert.Equal(exit, UninstallOutcome.ExitCode(outcome));
        }

        [Theory]
        [InlineData(0, false, "FinishPage_Uninstall_Title", null)]
        [InlineData(0, true, "FinishPage_Leftover_Title", "FinishPage_Leftover_Body")]
        [InlineData(1, true, "FinishPage_Uninstall_Declined_Title", "FinishPage_Uninstall_Declined_Body")]
        [InlineData(2, true, "FinishPage_Uninstall_Incomplete_Title", "FinishPage_Uninstall_Incomplete_Body")]
        [InlineData(2, false, "FinishPage_Uninstall_Incomplete_Title", "FinishPage_Uninstall_Incomplete_Body")]
        public void UninstallPageKeysDependOnOutcomeAndLeftover(int kind, bool leftover, string title, string body)
        {
            // Completed without a leftover has a title and no body, and with a leftover it uses
            // the Leftover keys. Incomplete keys are the same either way, and the welcome keys
            // depend only on the leftover flag.
            Assert.Equal(title, UninstallOutcome.FinishTitleKey((UninstallOutcomeKind)kind, leftover));
            Assert.Equal(body, UninstallOutcome.FinishBodyKey((UninstallOutcomeKind)kind, leftover));
            Assert.Equal(leftover ? "WelcomePage_Leftover_Title" : "WelcomePage_Uninstall_Title", UninstallOutcome.WelcomeTitleKey(leftover));
            Assert.Equal(leftover ? "WelcomePage_LeftoverText" : null, UninstallOutcome.WelcomeBodyKey(leftover));
        }

        // expected: 0 Continue, 1 BlockedButRunOnceAbsent, 2 BlockedAndRemove; burn resume 3 = RebootPending
        [Theory]
        [InlineData(false, 3, false, false, 2)]
        [InlineData(true, 3, false, false, 1)]
        [InlineData(true, 3, true, false, 0)]
        [InlineData(false, 3, false, true, 0)]
        [InlineData(true, 2, false, false, 0)]
        public void ResumeBlocksOnlyRebootPendingNonUninstall(bool resume, int burn, bool newUninstall, bool burnUninstall, int expected)
        {
            // A launch counts as uninstall if either flag is set, and an uninstall or a burn
            // resume value other than 3 continues. With value 3 and no uninstall, resume true
            // gives 1 and resume false gives 2.
            var uninstall = ResumeGate.IsUninstallLaunch(newUninstall, burnUninstall);
            Assert.Equal((ResumeGateDecision)expected, ResumeGate.Decide(resume, burn, uninstall));
        }

        [Theory]
        [InlineData(350, false)]
        [InlineData(unchecked((int)0x8007015E), false)]
        [InlineData(0, true)]
        public void ApplyIsRecordedUnlessRebootNotTaken(int status, bool record)
        {
            // Status 0 is recorded, while 350 and the 0x8007015E value are not.
            Assert.Equal(record, ResumeGate.ShouldRecordApply(status));
        }

        [Fact]
        public void LastApplyRecordRoundTripsThroughRegistryValues()
        {
            // The record holds local time, which has to be written back as UTC text and read back
            // with UTC kind.
            var time = new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc);
            var record = new LastApplyRecord
            {
                Status = Fail, ErrorCode = 1603, PackageId = "P", Restart = "R", Action = "A", BundleVersion = "1",
                TimeUtc = time.ToLocalTime(),
            };
            var values = ResumeGate.ToRegistryValues(record);
            // Status is written as "0x" plus eight upper-case hex digits of its bits.
            Assert.Equal("0x80070642", values["Status"]);
            Assert.Equal(Time, values["TimeUtc"]);

            var back = ResumeGate.FromRegistryValues(name => values[name]);
            Assert.Equal((Fail, 1603, "P|R|A|1", time, DateTimeKind.Utc),
                (back.Status, back.ErrorCode, string.Join("|", back.PackageId, back.Restart, back.Action, back.BundleVersion), back.TimeUtc, back.TimeUtc.Kind));

            // Only Status and TimeUtc are required; a bad ErrorCode reads as 0.
            var minimal = ResumeGate.FromRegistryValues(n => n == "Status" ? "0X0" : n == "TimeUtc" ? Time : n == "ErrorCode" ? "x" : null);
            Assert.Equal(0, minimal.ErrorCode);
            Assert.Equal("", minimal.PackageId);
        }

        [Theory]
        [InlineData(null, Time)]
        [InlineData("80070642", Time)]
        [InlineData("0x1FFFFFFFF", Time)]
        [InlineData("0x0", null)]
        [InlineData("0x0", "2024-03-05 06:07:08")]
        public void LastApplyRecordRejectsBadStatusOrTime(string status, string time)
        {
            // Rejected rows: no status, hex without its prefix, more than 32 bits, no time, and a
            // time not in the round-trip format. Every other name reads as "1".
            Assert.Null(ResumeGate.FromRegistryValues(n => n == "Status" ? status : n == "TimeUtc" ? time : "1"));
        }

        [Fact]
        public void LastApplyTextsReportFailureBySignAndDashForNoPackage()
        {
            var at = new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc);
            var failed = new LastApplyRecord { Status = Fail, ErrorCode = 5, PackageId = "", Restart = "R", Action = "A", BundleVersion = "1", TimeUtc = at };
            var ok = new LastApplyRecord { Status = 3010, TimeUtc = at };
            // A negative status reads as failed, an empty package prints as "-", and the UTC time
            // is followed by local time.
            Assert.StartsWith("Last apply: status=0x80070642 (failed) errorCode=5 package=- restart=R action=A version=1 time=" + Time + " local=",
                ResumeGate.LastApplyLogLine(failed));
            // 3010 is 0xBC2, padded to eight digits, and non-negative, so it reads as succeeded.
            Assert.Contains("status=0x00000BC2 (succeeded)", ResumeGate.LastApplyLogLine(ok));
            Assert.Equal("Last apply: none recorded", ResumeGate.LastApplyLogLine(null));

            // For a failure the template gets the status hex as {1} and the package, or "-", as
            // {2}. A success returns the fixed text.
            Assert.Equal("0x80070642|-", ResumeGate.PlayerLastApplyText(failed, "{1}|{2}", "ok"));
            Assert.Equal("ok", ResumeGate.PlayerLastApplyText(ok, "{1}|{2}", "ok"));
        }

        [Theory]
        [InlineData(null, "prod")]
        [InlineData(" https://upd.example/updater/msi/?x=1 ", "msi")]
        [InlineData("https://upd.example/Updater/MSI/extra", "stage")]
        [InlineData("not a url", "stage")]
        public void LaneFollowsDebugUpdaterUrl(string url, string lane)
        {
            // Null gives prod. A trimmed URL whose path ends in updater/msi/, in any case and with
            // a query, gives msi. An extra segment or text that is not a URL gives stage.
            Assert.Equal(lane, InstallLane.FromDebugUpdaterUrl(url));
            // Without an override, the cloud URL is built from the lane name.
            Assert.Equal("https://cloud-" + lane + ".example", InstallLane.ResolveCloudBaseUrl(null, lane));
        }

        [Fact]
        public void FirstRunAddsOneApiLastAndStopsAtTheFirstFailingStep()
        {
            // The aiEnv "7" needs OneApi, so its step is added after the four fixed steps.
            IList<FirstRunStep> steps = FirstRunPlan.Steps(@"C:\Darlin", "1.2.3", "5.0", "7");
            Assert.Equal(new[] { "phase1", "tools", "machine", "msix", OneApiPayload.StepName }, steps.Select(step => step.Name));
            var ran = new List<string>();
            var status = new List<string>();
            // The runner returns 1641 for "tools". The run stops there, and both the status
            // callback and the exit code carry 3010. The last callback is ignored here.
            int exit = FirstRunPlan.Run(steps, step => { ran.Add(step.Name); return step.Name == "tools" ? 1641 : 0; },
                (step, code) => status.Add(step + "=" + code), _ => { });
            Assert.Equal((3010, "phase1 tools", "tools=3010"), (exit, string.Join(" ", ran), string.Join(" ", status)));
        }

        [Fact]
        public void OneApiIsNeededForItsAiEnvironmentsAndAPartMustMatchSizeAndHash()
        {
            // Values are trimmed: "7", " 8 " and "14" need OneApi, while "1", "07" and null do
            // not.
            Assert.Equal(new[] { "7", " 8 ", "14" }, new[] { "1", "7", " 8 ", "07", "14", null }.Where(OneApiPayload.Needed));
            OneApiPart part = OneApiPayload.Parts[1];
            // Hash comparison ignores case and outer spaces, the size must match exactly, and
            // another part's hash fails.
            Assert.True(OneApiPayload.PartMatches(part, part.Size, " " + part.Sha256.ToUpperInvariant() + " "));
            Assert.False(OneApiPayload.PartMatches(part, part.Size - 1, part.Sha256));
            Assert.False(OneApiPayload.PartMatches(part, part.Size, OneApiPayload.Parts[0].Sha256));
        }

        [Fact]
        public void FirstRunLogUploadRefusesAnUnsafeArchiveNameAndWritesOneHistoryLinePerFile()
        {
            // The archive name is built from a prefix, the time as yyyyMMddHHmmss and
            // "_firstrun.zip". The request body wraps it with the zip content type.
            Assert.Equal("{\"filename\":\"darlin™_20240305060708_firstrun.zip\",\"contentType\":\"application/zip\"}",
                FirstRunLogUpload.RequestBody(FirstRunLogUpload.ArchiveName(new DateTime(2024, 3, 5, 6, 7, 8))));
            // A quote in the name throws instead of being written into the JSON.
            Assert.Throws<ArgumentException>(() => FirstRunLogUpload.RequestBody("a\"b.zip"));
            // The history is a tab-separated header with a round-trip UTC time, then one line per
            // file with its size and "whole", then one "skipped" line per entry, each line ending
            // in "\n".
            Assert.Equal("installer log history\tfirstrun\t2024-03-05T06:07:08.0000000Z\nCalmeNia-Install.log\t12\twhole\nskipped\tDarlinStart.log: missing\n",
                FirstRunLogUpload.History(new DateTime(2024, 3, 5, 6, 7, 8, DateTimeKind.Utc),
                    new[] { new KeyValuePair<string, long>("CalmeNia-Install.log", 12) }, new[] { "DarlinStart.log: missing" }));
        }

        [Fact]
        public void CloudOverrideWinsAndLaneMatchIsExact()
        {
            // The override is trimmed and its trailing slashes removed, and it wins over the lane.
            Assert.Equal("https://o.example/api", InstallLane.ResolveCloudBaseUrl(" https://o.example/api// ", "prod"));
            // An empty override does not count, and "Prod" does not match "prod", so no URL is
            // resolved.
            Assert.Null(InstallLane.ResolveCloudBaseUrl("", "Prod"));
        }
    }
}
