/*
 * Drives InstallerDownloader.Download against a local DownloadStub and checks the finished file,
 * the ".part" side file, the connection report and the progress reports. Each test instance gets a
 * new stub on a probed free port, a new random temp folder and empty lists. Run routes every
 * connection report into `connections` and every byte count into `progress`, then forwards it to
 * an optional extra callback. The path each test requests selects how the stub answers. The
 * telemetry test replaces those lists with a DownloadTelemetrySession, then checks the JSON lines
 * the session writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FendeTor.Common;
using SellaNo.Installer;
using SellaNo.Shared;
using Xunit;

namespace FendeTor.Tests
{
    public sealed class DownloadTests : IDisposable
    {
        /// <summary>
        /// Each byte is i*7 cut to a byte, so the pattern repeats every 256 bytes and neighbours
        /// always differ; for example byte 40 is 280 mod 256 = 24. A resume that starts at the
        /// wrong offset cannot go unnoticed.
        /// </summary>
        private readonly byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// A new folder per instance keeps tests from sharing files. The "N" format gives 32 hex
        /// digits with no dashes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "download-test-" + Guid.NewGuid().ToString("N"));
        private readonly DownloadStub stub;
        private readonly List<DownloadConnectionInfo> connections = new List<DownloadConnectionInfo>();
        private readonly List<long> progress = new List<long>();

        // The download folder does not exist yet, as on a fresh machine.
        public DownloadTests()
        {
            // Binding port 0 makes the OS pick a free loopback port. The listener is stopped again
            // so the stub can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            stub = new DownloadStub(port, content);
        }

        public void Dispose()
        {
            stub.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Both the final file and its ".part" sibling are derived from this path.
        /// </summary>
        private string Destination => Path.Combine(folder, "payload.cab");

        /// <summary>
        /// Records every connection and progress report before the optional per-test callback sees
        /// it, so assertions can read the lists afterwards.
        /// </summary>
        private DownloadResult Run(string path, CancellationToken cancel = default(CancellationToken), Action<long, long> onProgress = null)
        {
            return InstallerDownloader.Download(stub.Url + path, Destination, connections.Add,
                (bytes, total) => { progress.Add(bytes); onProgress?.Invoke(bytes, total); }, cancel);
        }

        [Fact]
        public void WholeFileArrivesThroughThePartFileWithItsConnection()
        {
            DownloadResult result = Run("/file/payload.cab");

            // One fresh download: one attempt, not resumed, and bytes transferred equal to the
            // total (300000).
            Assert.Equal((DownloadOutcome.Completed, 200, 1, false, (long)content.Length, (long)content.Length),
                (result.Outcome, result.StatusCode, result.Attempts, result.Resumed, result.BytesTransferred, result.BytesTotal));
            Assert.Equal(content, File.ReadAllBytes(Destination));
            // On success no ".part" file is left behind.
            Assert.False(File.Exists(Destination + ".part"));
            // The last progress report is the full length.
            Assert.Equal(content.Length, progress.Last());
            DownloadConnectionInfo info = connections.Single();
            // The header values sent by the stub come back in the connection info. EdgePort is the
            // stub's own port, and RangeFrom is 0 because no part existed.
            Assert.Equal((1, 200, new Uri(stub.Url).Port, (long)content.Length, 0L, DownloadStub.Via, DownloadStub.XCache, "7b2e1f", "edge; hit", "req-1", "ak-1"),
                (info.Attempt, info.StatusCode, info.EdgePort, info.ContentLength, info.RangeFrom, info.Via, info.XCache, info.EagleId, info.CacheStatus, info.XRequestId, info.XAkamaiRequestId));
            // With no part file, no Range header is sent at all.
            Assert.Null(stub.LastRange);
        }

        [Theory]
        [InlineData("/file/payload.cab", true)]
        [InlineData("/norange/payload.cab", false)]
        public void AnExistingPartResumesUnlessTheServerIgnoresTheRange(string path, bool resumed)
        {
            // A wrong first byte shows whether the part was kept or started over.
            byte[] part = content.Take(100000).ToArray();
            // content[0] is 0*7 = 0, so XOR 0xFF turns it into 255. The first byte of the result
            // then tells whether the part was kept.
            part[0] ^= 0xFF;
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Destination + ".part", part);

            DownloadResult result = Run(path);

            Assert.Equal(DownloadOutcome.Completed, result.Outcome);
            // In both rows the request asks from the part's length, 100000.
            Assert.Equal("bytes=100000-", stub.LastRange);
            Assert.Equal((resumed, 100000L), (connections.Single().Resumed, connections.Single().RangeFrom));
            // A resumed transfer moves 300000 - 100000 = 200000 bytes. An ignored range restarts
            // and moves all 300000.
            Assert.Equal(resumed ? 200000 : content.Length, result.BytesTransferred);
            Assert.Equal(resumed ? part[0] : content[0], File.ReadAllBytes(Destination)[0]);
            // Every byte after the first must match in both cases, so the splice offset is exact.
            Assert.Equal(content.Skip(1), File.ReadAllBytes(Destination).Skip(1));
        }

        [Fact]
        public void AClientErrorFailsAtOnceAndLeavesNoFile()
        {
            DownloadResult result = Run("/missing/payload.cab");

            // A 404 is not retried: one attempt, and the error text carries the status.
            Assert.Equal((DownloadOutcome.Failed, 404, 1, "HTTP 404"), (result.Outcome, result.StatusCode, result.Attempts, result.Error));
            Assert.False(File.Exists(Destination));
        }

        [Fact]
        public void ACancelStopsTheTransferAndKeepsThePartForResume()
        {
            var cancel = new CancellationTokenSource();

            // Cancels from inside the progress callback once at least 10240 bytes are reported, so
            // cancellation lands mid-transfer.
            DownloadResult result = Run("/slow/payload.cab", cancel.Token, (bytes, total) => { if (bytes >= 10240) cancel.Cancel(); });

            Assert.Equal(DownloadOutcome.Canceled, result.Outcome);
            Assert.Equal(1, result.Attempts);
            Assert.False(File.Exists(Destination));
            // The part stays on disk, shorter than the whole content, ready for a later resume.
            Assert.True(new FileInfo(Destination + ".part").Length < content.Length);
        }

        [Fact]
        public void TelemetryWritesStartSpeedAndEndLinesForTheRun()
        {
            // The speed file path is derived from the log file path.
            string speedFile = DownloadTelemetrySession.SpeedFilePathFor(Path.Combine(folder, "darlin™_20260101120000.log"));
            var warnings = new List<string>();
            long clock = 0;
            var session = new DownloadTelemetrySession(speedFile, "darlin™_20260101120000.log", "1.2.3.4", "payload.cab", "Backend",
                stub.Url + "/file/payload.cab", warnings.Add)
            {
                ResolveHost = host => new[] { "127.0.0.1" },
                // Each clock read advances ten seconds, the sampler's interval, so samples are written.
                ElapsedMs = () => clock += 10000
            };

            // The session's callbacks take the place of the list adders. Finished has to run after
            // Download returns so that the end line is written last.
            DownloadResult result = InstallerDownloader.Download(stub.Url + "/file/payload.cab", Destination, session.Connected,
                session.Progress, CancellationToken.None);
            session.Finished(result);

            string[] lines = File.ReadAllLines(speedFile);
            Assert.Empty(warnings);
            Assert.Equal("download_start", JsonRead.TopLevelValue(lines.First(), "event"));
            Assert.Equal("HIT TCP_HIT", JsonRead.TopLevelValue(lines.First(), "x_cache"));
            Assert.Equal("Backend", JsonRead.TopLevelValue(lines.First(), "package_id"));
            Assert.Contains(lines, line => JsonRead.TopLevelValue(line, "event") == "download_speed");
            Assert.Equal("download_end", JsonRead.TopLevelValue(lines.Last(), "event"));
            Assert.Equal("completed", JsonRead.TopLevelValue(lines.Last(), "outcome"));
            Assert.Equal(content.Length.ToString(), JsonRead.TopLevelValue(lines.Last(), "bytes"));
            // Every line carries the same download_id as the first line.
            Assert.All(lines, line => Assert.Equal(JsonRead.TopLevelValue(lines[0], "download_id"), JsonRead.TopLevelValue(line, "download_id")));
        }
    }
}
