/*
 * Exercises the installer's download telemetry and log-upload selection rules against real files
 * in a private temporary folder. Each test instance gets its own root directory, created in the
 * constructor and deleted in Dispose. Touch creates sized, back-dated files under an origin
 * subfolder of that root, and Inventory turns those subfolders into candidate lists for
 * SelectPending and SelectCompanions. Telemetry tests inject a fake clock and host resolver into
 * DownloadTelemetrySession and read back its JSON lines with Field. The last two theories check
 * the AI capacity tier and inference-size rules, which need no files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FendeTor.Common;
using FendeTor.Utilities;
using SellaNo.Installer;
using SellaNo.Shared;
using Xunit;
using static FendeTor.Utilities.InstallerLogInventory;
using Env = FendeTor.Utilities.DeviceDetecter.AI_ENV;
using Tier = FendeTor.Utilities.AiCapacityRules.Tier;

namespace FendeTor.Tests
{
    public class TelemetryAndLogsTests : IDisposable
    {
        const long MB = 1024 * 1024;
        /// <summary>
        /// Prefix that, followed by eight digits, forms a stamped main-log name. The tests show D +
        /// "01120000" mapping to the stamp 20240101120000 in renamed companion files.
        /// </summary>
        const string D = "darlin™_202401";
        readonly string root = Path.Combine(Path.GetTempPath(), "tl-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured once so that file ages set by Touch and the reference time passed to
        /// SelectPending agree exactly.
        /// </summary>
        readonly DateTime now = DateTime.UtcNow;

        public TelemetryAndLogsTests() { Directory.CreateDirectory(root); }

        /// <summary>
        /// Cleanup errors are swallowed so that a locked file cannot fail an otherwise passing
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        /// <summary>
        /// SetLength gives the file its size without writing data. The write time is set to ageDays
        /// before now, so age checks in SelectPending see exactly that age.
        /// </summary>
        string Touch(string name, long length, double ageDays = 0, string origin = "temp")
        {
            string path = Path.Combine(root, origin, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var fs = new FileStream(path, FileMode.Create)) { fs.SetLength(length); }
            File.SetLastWriteTimeUtc(path, now.AddDays(-ageDays));
            return path;
        }

        /// <summary>
        /// Lists only the top level of each origin subfolder, and uses the subfolder name as
        /// Origin. That is why appdata entries come back named "appdata/...".
        /// </summary>
        List<InstallerLogCandidate> Inventory(params string[] origins)
        {
            return origins.SelectMany(o => new DirectoryInfo(Path.Combine(root, o)).GetFiles().Select(f => new InstallerLogCandidate
            { Origin = o, Name = f.Name, Path = f.FullName, Length = f.Length, LastWriteUtc = f.LastWriteTimeUtc })).ToList();
        }

        static IEnumerable<string> Names(InstallerLogSelection s) { return s.Entries.Select(e => e.EntryName); }

        /// <summary>
        /// Returns a quoted value with its quotes still on, or a bare number or null up to the next
        /// comma or brace. A missing key yields "". That is why assertions compare against strings
        /// such as "\"INFO\"".
        /// </summary>
        static string Field(string line, string key) { return Regex.Match(line, "\"" + key + "\":(\"[^\"]*\"|[^,}]*)").Groups[1].Value; }

        [Theory]
        [InlineData("logs/" + D + "01120000.log", "logs/" + D + "01120000_download_speed.jsonl")]
        [InlineData("logs/setup.log", "logs/installer_download_speed.jsonl")]
        [InlineData("  ", null)]
        public void SpeedFilePathFor_IsStampedSiblingOfMainLog(string main, string expected)
        {
            // Converts forward slashes to the platform separator so the expected paths match on
            // every OS. Null passes through unchanged for the blank-input row.
            Func<string, string> norm = p => p?.Replace('/', Path.DirectorySeparatorChar);
            Assert.Equal(norm(expected), DownloadTelemetrySession.SpeedFilePathFor(norm(main)));
        }

        [Theory]
        [InlineData("1.1 cache", null, "eid", "req-1", "akamai")]
        [InlineData(null, "HIT from a1.AkamaiTechnologies.com", null, null, "akamai")]
        [InlineData("1.1 cache", "HIT", null, "", "aliyun")]
        [InlineData(null, "HIT", "eid", null, "aliyun")]
        [InlineData("", "HIT", "", null, "unknown")]
        public void EdgeVendor_AkamaiSignalsWinThenViaOrEagleId(string via, string xCache, string eagle, string akamaiId, string expected)
        {
            // Empty strings count as absent. In the third row the empty fourth argument leaves the
            // Via value to pick the second vendor, and in the last row nothing but "HIT" is
            // present, so the result is "unknown".
            Assert.Equal(expected, EdgeVendor.Resolve(via, xCache, eagle, akamaiId));
        }

        [Theory]
        [InlineData("cache1.l2lax6[0,0], cache2.DFW2 [1,0]", "dfw2", "lax6")]
        [InlineData("a.dfw2[0], b.sjc3[0]", "sjc3", null)]
        [InlineData("1.1 varnish", null, null)]
        [InlineData(null, null, null)]
        public void ViaHeader_SplitsEdgeAndL2Hops(string via, string edge, string l2)
        {
            // The last bracketed hop gives the edge region and a hop labelled "l2..." gives the L2
            // region, both lower-cased. A space before the bracket is tolerated, and a Via value
            // without bracketed hops yields two nulls.
            ViaRegions r = ViaHeader.Parse(via);
            Assert.Equal(edge, r.EdgeRegion);
            Assert.Equal(l2, r.L2Region);
        }

        [Fact]
        public void SpeedSampler_NeedsFullIntervalAndRestartsAtResumeSeam()
        {
            // Samples need a full 10000 ms window. At 12000 ms the 5000000 bytes give 5000000 / 12
            // bytes per second, measured from zero.
            var s = new SpeedSampler(10000);
            Assert.Null(s.Feed(1, 9999, 100, 0));
            Assert.Equal(5000000 / 12.0, s.Feed(1, 12000, 5000000, 0).BytesPerSec, 6);
            Assert.Null(s.Feed(1, 15000, 100, 0));      // seam: fewer bytes than the last sample
            Assert.Null(s.Feed(2, 24000, 500000, 0));   // only 9 s since the seam
            // 25000 - 15000 = 10000 ms since the seam and 1000100 - 100 = 1000000 bytes, so the
            // rate is 100000 B/s. The average still spans the whole run: 1000100 / 25 s.
            SpeedSample b = s.Feed(2, 25000, 1000100, 0);
            Assert.Equal(2, b.Attempt);
            Assert.Equal(100000.0, b.BytesPerSec, 6);
            Assert.Equal(1000100 / 25.0, b.BytesPerSecAvg, 6);
            Assert.Equal(2, s.Count);
        }

        [Fact]
        public void Start_MessageFallsBackForMissingFields()
        {
            // The URL does not parse, so the raw text stands in for the file name. Missing HTTP
            // version, edge IP and X-Cache each print as "?". The timestamp keeps milliseconds and
            // a UTC offset.
            var line = DownloadTelemetryEvents.Start(new DownloadStartInfo { Url = "not a url", EdgeVendor = "akamai", TtfbMs = 7 }, new DateTime(2026, 12, 13, 8, 9, 10, 11));
            Assert.Equal("\"not a url connected over HTTP/? to ? (akamai, X-Cache ?) in 7 ms\"", Field(line, "message"));
            Assert.Matches(@"^""2026-12-13T08:09:10\.011[+-]\d\d:\d\d""$", Field(line, "ts"));
            Assert.Contains("\"resolved_ips\":[],", line);
        }

        [Theory]
        [InlineData("canceled", 0.0, "", "WARN", "0.0 s (0.00 MB/s, 1 attempt(s))", "null")]
        [InlineData("timeout", -1.0, "boom", "ERROR", "-1.0 s (0.00 MB/s, 1 attempt(s)): boom", "\"boom\"")]
        public void End_SeverityZeroRateAndError(string outcome, double duration, string error, string severity, string message, string errorJson)
        {
            // Both rows expect a zero rate, for a zero and for a negative duration. Canceled maps
            // to WARN and timeout to ERROR, and an empty error string is written as JSON null.
            string line = DownloadTelemetryEvents.End("1.0", "s.log", "id", outcome, 200, 4 * MB, 4 * MB, duration, 1, false, error, 0, DateTime.Now);
            Assert.Equal("\"" + severity + "\"", Field(line, "severity"));
            Assert.EndsWith(message + "\"", Field(line, "message"));
            Assert.Equal(errorJson, Field(line, "error"));
            Assert.Equal("0", Field(line, "bytes_per_sec"));
        }

        [Fact]
        public void Session_AppendsStartSpeedEndLinesToSpeedFile()
        {
            // The "new" subfolder is never created here, so the session must create it before it
            // appends.
            string path = DownloadTelemetrySession.SpeedFilePathFor(Path.Combine(root, "new", D + "01120000.log"));
            long clock = 0;
            // ResolveHost echoes the host back, so resolved_ips becomes ["cdn.example.com"]
            // without any DNS lookup.
            var s = new DownloadTelemetrySession(path, "main.log", "1.2", "pay", "pkg", "https://cdn.example.com/a/setup.msi", null)
            {
                ElapsedMs = () => clock,
                ResolveHost = h => new[] { h },
            };
            s.Connected(new DownloadConnectionInfo
            { Attempt = 2, EdgeIp = "1.1.1.1", HttpVersion = "1.1", TtfbMs = 42, Resumed = true, RangeFrom = 100, Via = "c.l2lax6[0], c.dfw2[0]", XCache = "HIT TCP_HIT" });
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Numbers in messages must not pick up the decimal comma.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // At 5 s no sample is due yet, so only the 10 s call below produces the single
                // download_speed line.
                clock = 5000; s.Progress(1, 40 * MB);
                // 20 MB over 10 s = 2097152 B/s, which prints as 2.00 MB/s.
                clock = 10000; s.Progress(20 * MB, 40 * MB);
                // 41 MB = 42991616 bytes in 20.5 s is again 2.00 MB/s. Attempts default to 0 in
                // the result, hence "0 attempt(s)".
                clock = 20500; s.Finished(new DownloadResult { Outcome = DownloadOutcome.Completed, BytesTransferred = 41 * MB });
            }
            finally { Thread.CurrentThread.CurrentCulture = saved; }

            // A first byte of 0xEF would be a UTF-8 byte-order mark, and the file must not start
            // with one.
            Assert.NotEqual(0xEF, File.ReadAllBytes(path)[0]);
            // Every line ends in '\n', so the split leaves a trailing empty element, which Field
            // maps to "".
            string[] lines = File.ReadAllText(path).Split('\n');
            Assert.Equal(new[] { "\"download_start\"", "\"download_speed\"", "\"download_end\"", "" }, lines.Select(l => Field(l, "event")));
            Assert.Single(lines.Take(3).Select(l => Field(l, "download_id")).Distinct());
            Assert.Matches("^\\{\"event\":\"download_start\",\"service\":\"installer\",\"severity\":\"INFO\",\"ts\":\"[-\\d]{10}T[:.\\d]{12}[+-]\\d\\d:\\d\\d\",", lines[0]);
            Assert.Contains("\"resolved_ips\":[\"cdn.example.com\"]", lines[0]);
            Assert.Equal("\"setup.msi connected over HTTP/1.1 to 1.1.1.1 (edge dfw2, X-Cache HIT) in 42 ms, resuming at byte 100\"", Field(lines[0], "message"));
            Assert.Equal("2", Field(lines[1], "attempt"));
            Assert.Equal("\"download at 2.00 MB/s after 10 s (20971520 of 41943040 bytes)\"", Field(lines[1], "message"));
            Assert.Equal("\"download completed: 42991616 bytes in 20.5 s (2.00 MB/s, 0 attempt(s))\"", Field(lines[2], "message"));
            Assert.Equal("1", Field(lines[2], "samples"));
        }

        [Fact]
        public void Session_NullInputsAndWriteFailures()
        {
            string path = Path.Combine(root, "s.jsonl");
            // A fixed clock of 99000 ms is set, yet the failed result's own ElapsedMs of 2500 ms
            // decides duration_s, which becomes 2.5.
            var s = new DownloadTelemetrySession(path, null, null, null, null, null, null) { ElapsedMs = () => 99000 };
            // Null connection info and a null result must not throw, and must write nothing: the
            // file is still absent afterwards.
            s.Connected(null);
            s.Finished(null);
            Assert.False(File.Exists(path));
            s.Finished(new DownloadResult { Outcome = DownloadOutcome.Failed, ElapsedMs = 2500 });
            Assert.Matches("\"outcome\":\"failed\".*\"duration_s\":2.5,", File.ReadAllText(path));

            var warnings = new List<string>();
            // Touch makes "file" a regular file, so the directory path under it cannot be created
            // and every write fails.
            s = new DownloadTelemetrySession(Path.Combine(Touch("file", 1), "x.jsonl"), "", "1", "", "", "", warnings.Add);
            s.Finished(new DownloadResult());
            s.Finished(new DownloadResult());
            // Two failed writes plus a session with a null path still add only one warning in
            // total.
            new DownloadTelemetrySession(null, "", "1", "", "", "", warnings.Add).Finished(new DownloadResult());
            Assert.Contains("cannot write", Assert.Single(warnings));
        }

        [Fact]
        public void SelectPending_RejectsMainLogsByRuleAndIgnoresOtherNames()
        {
            // The current main log is skipped as "current" even though it would pass the other
            // rules.
            Touch(D + "05000000.log", 0);
            // Both empty and 40 days old, and reported as "empty", so emptiness wins over age
            // here.
            Touch(D + "04000000.log", 0, 40);
            Touch(D + "03000000.log", MaxFileBytes + 1, 1);
            // 30.01 days is too old while 29.9 days is kept, so the age cut-off lies between them.
            Touch(D + "02000000.log", 10, 30.01);
            Touch(D + "01000000.log", 10, 29.9);
            // Neither name is a stamped main log, so both are left out of Entries and Skipped
            // alike.
            Touch("setup.log", 10);
            Touch("darlin™_2024.log", 10);
            InstallerLogSelection sel = SelectPending(Inventory("temp"), null, D + "05000000.log", now);
            Assert.Equal(new[] { D + "01000000.log" }, Names(sel));
            Assert.Equal(new[] { D + "05000000.log\tcurrent", D + "03000000.log\ttoo-large",
                D + "02000000.log\ttoo-old", D + "04000000.log\tempty" }, sel.Skipped);
        }

        [Fact]
        public void SelectPending_ResendsUploadedMainOnlyAfterRegrowth()
        {
            // The uploaded dictionary records 1000000 bytes for both files. Growth of 65536 bytes
            // is not enough for a resend, while 65537 bytes is.
            Touch(D + "01000000.log", 1000000 + 65536);
            Touch(D + "02000000.log", 1000000 + 65537);
            var uploaded = new Dictionary<string, long> { { "temp/" + D + "01000000.log", 1000000 }, { "temp/" + D + "02000000.log", 1000000 } };
            InstallerLogSelection sel = SelectPending(Inventory("temp"), uploaded, null, now);
            Assert.Equal(new[] { D + "02000000.log" }, Names(sel));
            Assert.Empty(sel.Skipped);
        }

        [Fact]
        public void SelectPending_BuildsUnitsAndSkipsWhatStateRecords()
        {
            const string S = D + "01120000";
            // Numbered companions sort by number. Speed and identity files are renamed with the
            // stamp of their main log. A numbered log whose main log is missing is not selected.
            foreach (string n in new[] { S + ".log", S + "_002_B.log", S + "_001_A.log", D + "02120000_001_A.log", S + "_download_speed.jsonl", S + "_identity.json", "CalmeNia-{AB-1}.log" })
                Touch(n, 10);
            // Zero-length companion and helper files are dropped without a Skipped entry.
            Touch(S + "_003_C.log", 0);
            Touch("CalmeNia-empty.log", 0);
            Touch(D + "31000000.log", 10, 1, "appdata");
            Touch(S + "_004_D.log", 10, 1, "appdata");
            Touch("CalmeNia-other.log", 10, 1, "appdata");
            List<InstallerLogCandidate> all = Inventory("temp", "appdata");

            InstallerLogSelection sel = SelectPending(all, null, null, now);
            // The temp unit comes first, then the appdata unit, then the helper log. Only the
            // appdata main log gets its origin prefix, and its numbered companion stays out.
            Assert.Equal(new[] { S + ".log", "installer_download_speed_20240101120000.jsonl", "installer_identity_20240101120000.json",
                S + "_001_A.log", S + "_002_B.log", "appdata/" + D + "31000000.log", "CalmeNia-{AB-1}.log" }, Names(sel));
            Assert.All(sel.Entries.Take(6), e => Assert.True(e.Tracked && e.TailBytes == 0));
            Assert.False(sel.Entries.Last().Tracked);
            Assert.Equal(InstallerLogArchive.MaxCompanionBytes, sel.Entries.Last().TailBytes);

            var state = new Dictionary<string, long>();
            MarkUploaded(state, sel.Entries);
            // Round-trips the state through its text format, so the second selection also checks
            // Format and Parse.
            var parsed = ParseUploadState(FormatUploadState(state));
            InstallerLogSelection again = SelectPending(all, parsed, null, now);
            // With no main unit pending, helper tails alone are not selected.
            Assert.Empty(again.Entries);
            Assert.Empty(again.Skipped);
        }

        [Fact]
        public void SelectPending_BudgetSkipsOlderUnitsOnceOneDoesNotFit()
        {
            // The 04 unit takes 28 MB and the 03 unit takes 5 + 1 MB, 34 MB in all. The 7 MB 02
            // log then does not fit, and the 1-byte 01 log is skipped too.
            Touch(D + "04000000.log", 28 * MB, 0);
            Touch(D + "04000000_download_speed.jsonl", 20 * MB, 0);
            Touch(D + "03000000.log", 5 * MB, 1);
            Touch(D + "03000000_001_A.log", 1 * MB, 1);
            Touch(D + "02000000.log", 7 * MB, 2);
            Touch(D + "01000000.log", 1, 3);
            Touch("CalmeNia-a.log", 12 * MB);
            // The 12 MB helper counts only its 5 MB tail and is kept, while this 2 MB helper is
            // refused.
            Touch("CalmeNia-b.log", 2 * MB);
            InstallerLogSelection sel = SelectPending(Inventory("temp"), null, null, now);
            // The 20 MB speed log is dropped quietly; the 12 MB helper costs only its 5 MB tail.
            Assert.Equal(new[] { D + "04000000.log", D + "03000000.log", D + "03000000_001_A.log", "CalmeNia-a.log" }, Names(sel));
            Assert.Equal(new[] { D + "02000000.log\tbudget", D + "01000000.log\tbudget", "CalmeNia-b.log\tbudget" }, sel.Skipped);
        }

        [Theory]
        [InlineData(D + "01120000.log", 4)]
        [InlineData("setup.log", 1)]
        public void SelectCompanions_UsesCurrentNameEvenWhenMainLogIsMissing(string current, int count)
        {
            // No main log is created, so the unit has to come from the name passed as current.
            foreach (string n in new[] { "_001_A.log", "_download_speed.jsonl", "_identity.json" })
                Touch(D + "01120000" + n, 5);
            Touch("CalmeNia-x.log", 5);
            var expected = new[] { D + "01120000_001_A.log", "installer_download_speed.jsonl", "installer_identity.json", "CalmeNia-x.log" };
            InstallerLogSelection sel = SelectCompanions(Inventory("temp"), current);
            // A stamped current name yields all four entries, with unstamped speed and identity
            // names. "setup.log" yields only the helper log.
            Assert.Equal(expected.Skip(4 - count), Names(sel));
            Assert.Equal(InstallerLogArchive.MaxCompanionBytes, sel.Entries.Last().TailBytes);
        }

        [Theory]
        [InlineData(10, "RTX 3080", Tier.K8)]
        [InlineData(12, "RTX 3080 Ti", Tier.Power)]
        [InlineData(10, "RTX 3080 Laptop", Tier.Power)]
        [InlineData(-1, null, Tier.K8)]
        [InlineData(8, "RTX 4060", Tier.K8)]
        [InlineData(9, "RTX 4070", Tier.Power)]
        public void ForDiscrete_Rtx3080ThenUnknownThenStrictVramThreshold(int vram, string name, Tier expected)
        {
            // The name in the first row stays K8 at 10 GB, while the same name with a suffix falls
            // through to the VRAM rule. An unknown VRAM of -1 gives K8, 8 GB stays K8 and 9 GB
            // gives Power.
            Assert.Equal(expected, AiCapacityRules.ForDiscrete(vram, name, out _));
        }

        [Theory]
        [InlineData(Env.iGPU_AMD_8k, 16, "2k")]
        [InlineData(Env.iGPU_Intel_4k, 17, "4k")]
        [InlineData(Env.iGPU_Intel_2k, 64, "2k")]
        [InlineData(Env.CPU, 0, "4k")]
        [InlineData(Env.None, 64, "no-ai")]
        public void InferenceFor_NonDiscreteLanesUseRamOrFixedTokens(Env env, int ramGb, string expected)
        {
            // The lane labelled 8k drops to 2k at 16 GB, while the lane labelled 4k keeps 4k at 17
            // GB. The 2k lane stays 2k even with 64 GB. CPU gives 4k with no RAM, and None gives
            // "no-ai".
            Assert.Equal(expected, AiCapacityRules.InferenceFor(new DeviceDetecter { TotalRamGb = ramGb }, env, out _));
        }
    }
}
