/*
 * Unit tests for shared installer helpers. DebugUrlFiles validates URLs and writes or removes two
 * URL files in a home folder, returning one result per file and logging one line each.
 * BundleCacheCleanup maps a cache root and braced bundle id to a folder and deletes it, falling
 * back to a restart scheduler for entries it cannot delete. JsonLine writes single JSON objects,
 * JsonRead reads them back, and JwtClaims.Subject reads the sub claim from a token's payload. Each
 * test gets a GUID-named folder, created in the constructor and removed in Dispose, plus a list
 * that collects log lines; the symlink cases need a Unix libc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CalmeNia;
using CalmeNia.Recovery;
using SellaNo.Installer;
using Xunit;

namespace FendeTor.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so _dir and _log are never shared between
    /// tests.
    /// </summary>
    public sealed class SharedHelpersTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private const string Id = "{6F9619FF-8B86-D011-B42D-00C04FC964FF}";
        private readonly List<string> _log = new List<string>();

        public SharedHelpersTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// POSIX symlink from libc, which returns 0 on success. It is used only to build a bundle
        /// entry the deleter cannot remove.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);

        /// <summary>
        /// Shorthand for building the ordered key/value lists that JsonLine takes.
        /// </summary>
        private static KeyValuePair<string, object> F(string key, object value)
        {
            return new KeyValuePair<string, object>(key, value);
        }

        private string Updater => Path.Combine(_dir, DebugUrlFiles.UpdaterFileName);
        private string Kemo => Path.Combine(_dir, DebugUrlFiles.KemoFileName);

        /// <summary>
        /// Only http and https are accepted, in any case. Null, empty, other schemes, embedded
        /// spaces and control characters are refused.
        /// </summary>
        [Theory]
        [InlineData("http://example.com/x", true)]
        [InlineData("HTTPS://example.com", true)]
        [InlineData(null, false)]
        [InlineData("", false)]
        [InlineData("ftp://example.com", false)]
        [InlineData("http://exa mple.com", false)]
        [InlineData("http://example.com/\u0007", false)]
        public void IsAcceptableUrl_RequiresHttpSchemeWithoutWhitespaceOrControl(string url, bool expected)
        {
            Assert.Equal(expected, DebugUrlFiles.IsAcceptableUrl(url));
        }

        [Fact]
        public void IsAcceptableUrl_LimitsLengthTo2048Chars()
        {
            // The prefix is 20 characters, so the first URL is exactly 2048 characters and
            // accepted, while 2049 is refused.
            string prefix = "https://example.com/";
            Assert.True(DebugUrlFiles.IsAcceptableUrl(prefix + new string('a', 2048 - prefix.Length)));
            Assert.False(DebugUrlFiles.IsAcceptableUrl(prefix + new string('a', 2049 - prefix.Length)));
        }

        [Fact]
        public void Apply_WritesExactUtf8BytesReplacingReadOnlyFileInUpdaterThenKemoOrder()
        {
            // The existing file is read-only and longer than the new URL, so exact bytes
            // afterwards prove it was replaced rather than partly overwritten.
            File.WriteAllText(Updater, "old content that is longer");
            File.SetAttributes(Updater, FileAttributes.ReadOnly);
            string url = "https://example.com/ü";

            var results = DebugUrlFiles.Apply(_dir, url, "http://kemo", _log.Add);

            Assert.All(results, r => Assert.True(r.Outcome == DebugUrlOutcome.Written && !r.Blocking));
            // No BOM, no newline; the logged count is UTF-8 bytes, not chars.
            Assert.Equal(Encoding.UTF8.GetBytes(url), File.ReadAllBytes(Updater));
            Assert.Equal("http://kemo", File.ReadAllText(Kemo));
            // Writes pass through a ".tmp" sibling, as the failure test relies on, and none may be
            // left behind.
            Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
            Assert.Equal(new[]
            {
                "Debug URL file written: DebugUpdaterURL (22 bytes)",
                "Debug URL file written: DebugKemoURL (11 bytes)"
            }, _log);
        }

        [Fact]
        public void Apply_BlankValueRemovesExistingFileOrReportsNotPresent()
        {
            File.WriteAllText(Updater, "http://x");
            File.SetAttributes(Updater, FileAttributes.ReadOnly);

            // A whitespace-only value counts as blank and removes the read-only file; a null value
            // with no file reports NotPresent.
            var results = DebugUrlFiles.Apply(_dir, "  \t", null, _log.Add);

            Assert.Equal(DebugUrlOutcome.Removed, results[0].Outcome);
            Assert.Equal(DebugUrlOutcome.NotPresent, results[1].Outcome);
            Assert.False(File.Exists(Updater));
            Assert.Equal(new[]
            {
                "Debug URL file removed: DebugUpdaterURL",
                "Debug URL file not present: DebugKemoURL"
            }, _log);
        }

        [Fact]
        public void Apply_RejectedUrlIsBlockingAndLeavesFileAsItWas()
        {
            File.WriteAllText(Kemo, "http://previous");

            // Each file is handled on its own: the first write succeeds even though the second URL
            // is refused.
            var results = DebugUrlFiles.Apply(_dir, "http://ok", "ftp://bad", _log.Add);

            Assert.Equal(DebugUrlOutcome.Written, results[0].Outcome);
            Assert.Equal(DebugUrlOutcome.Rejected, results[1].Outcome);
            Assert.True(results[1].Blocking);
            Assert.Equal("http://previous", File.ReadAllText(Kemo));
            Assert.StartsWith("Debug URL file rejected: DebugKemoURL (not an http(s) URL", _log[1]);
            Assert.EndsWith("at most 2048 characters)", _log[1]);
        }

        [Fact]
        public void Apply_FailedWriteIsBlockingAndDoesNotStopSecondFile()
        {
            // A directory in place of the temp file makes the write fail.
            Directory.CreateDirectory(Updater + ".tmp");

            // The updater write fails on the blocked temp path, and its log line carries the
            // result's Detail text in parentheses.
            var results = DebugUrlFiles.Apply(_dir, "http://ok", "http://kemo", _log.Add);

            Assert.Equal(DebugUrlOutcome.Failed, results[0].Outcome);
            Assert.True(results[0].Blocking);
            Assert.Equal("Debug URL file failed: DebugUpdaterURL (" + results[0].Detail + ")", _log[0]);
            Assert.False(File.Exists(Updater));
            Assert.Equal(DebugUrlOutcome.Written, results[1].Outcome);
            Assert.Equal("http://kemo", File.ReadAllText(Kemo));
        }

        [Fact]
        public void Apply_FailureIsBlockingOnlyForAWriteAndThrowingLogIsIgnored()
        {
            // An invalid home path makes both files fail before touching the disk.
            var results = DebugUrlFiles.Apply("bad\0home", "", "http://ok", line => throw new IOException());

            // The first value is blank, meaning removal, and its failure is not blocking. The
            // second is a write, whose failure is. The throwing log callback does not stop Apply.
            Assert.Equal(DebugUrlOutcome.Failed, results[0].Outcome);
            Assert.False(results[0].Blocking);
            Assert.Equal(DebugUrlOutcome.Failed, results[1].Outcome);
            Assert.True(results[1].Blocking);
        }

        /// <summary>
        /// Null or relative roots, a null id and a GUID without braces are all refused with
        /// ArgumentException.
        /// </summary>
        [Theory]
        [InlineData(null, Id)]
        [InlineData("relative/cache", Id)]
        [InlineData("/cache", null)]
        [InlineData("/cache", "6F9619FF-8B86-D011-B42D-00C04FC964FF")]
        public void BundleDirectory_RefusesRelativeRootAndNonBracedGuid(string root, string bundleId)
        {
            Assert.Throws<ArgumentException>(() => BundleCacheCleanup.Directory(root, bundleId));
        }

        [Fact]
        public void BundleDirectory_NormalizesRootAndGuid()
        {
            // The ".." is resolved, and the GUID is lower-cased with its braces kept.
            string root = Path.Combine(_dir, "a", "..", "cache");

            string result = BundleCacheCleanup.Directory(root, Id);

            Assert.Equal(Path.Combine(_dir, "cache", "{6f9619ff-8b86-d011-b42d-00c04fc964ff}"), result);
        }

        [Fact]
        public void BundleRemove_MissingDirectoryIsAbsent()
        {
            string missing = Path.Combine(_dir, "missing");

            // A scheduler that throws proves a missing folder never reaches scheduling.
            var outcome = BundleCacheCleanup.Remove(missing, p => throw new Exception("not expected"), _log.Add);

            Assert.Equal(BundleCacheOutcome.Absent, outcome);
            Assert.Equal(new[] { "Bundle cache absent: " + missing }, _log);
        }

        [Fact]
        public void BundleRemove_DeletesNestedTreeIncludingReadOnlyFiles()
        {
            // A read-only file deep in the tree and an empty folder must both be deleted without
            // any scheduling.
            string bundle = Path.Combine(_dir, "bundle");
            string nested = Path.Combine(bundle, "sub", "deeper");
            Directory.CreateDirectory(nested);
            File.WriteAllText(Path.Combine(bundle, "setup.exe"), "x");
            File.WriteAllText(Path.Combine(nested, "data.cab"), "y");
            File.SetAttributes(Path.Combine(nested, "data.cab"), FileAttributes.ReadOnly);
            Directory.CreateDirectory(Path.Combine(bundle, "empty"));

            var outcome = BundleCacheCleanup.Remove(bundle, p => throw new Exception("not expected"), _log.Add);

            Assert.Equal(BundleCacheOutcome.Removed, outcome);
            Assert.False(Directory.Exists(bundle));
            Assert.Equal(new[] { "Bundle cache removed: " + bundle }, _log);
        }

        // Symlink "a" -> folder "b": the file is listed twice, so its second delete fails, and the
        // symlink cannot be removed as a folder.
        private string BundleWithUndeletableEntry(bool withFile = true)
        {
            string bundle = Path.Combine(_dir, "bundle");
            Directory.CreateDirectory(Path.Combine(bundle, "b"));
            if (withFile) File.WriteAllText(Path.Combine(bundle, "b", "f.msi"), "x");
            // Asserting 0 makes the test fail at setup if the link cannot be created.
            Assert.Equal(0, symlink(Path.Combine(bundle, "b"), Path.Combine(bundle, "a")));
            return bundle;
        }

        [Fact]
        public void BundleRemove_UndeletableEntriesScheduledForRestart()
        {
            string bundle = BundleWithUndeletableEntry();

            // A scheduler that accepts every path turns the undeletable entries into a Scheduled
            // outcome, logged per file, per folder and in a final summary line.
            var outcome = BundleCacheCleanup.Remove(bundle, p => true, _log.Add);

            Assert.Equal(BundleCacheOutcome.Scheduled, outcome);
            Assert.Contains(_log, l => l.StartsWith("Bundle cache file in use; deletion scheduled for the next restart: "));
            Assert.Contains("Bundle cache directory scheduled for the next restart: " + bundle, _log);
            Assert.Equal("Bundle cache scheduled for deletion at the next restart: " + bundle, _log.Last());
        }

        [Fact]
        public void BundleRemove_UndeletableFolderWithoutScheduledFileIsKept()
        {
            // With no file to schedule, the link folder is kept and the outcome is Failed, even
            // though the scheduler would accept it.
            string bundle = BundleWithUndeletableEntry(withFile: false);

            var outcome = BundleCacheCleanup.Remove(bundle, p => true, _log.Add);

            Assert.Equal(BundleCacheOutcome.Failed, outcome);
            Assert.Contains(_log, l => l.StartsWith("Bundle cache directory kept: " + Path.Combine(bundle, "a") + "; "));
        }

        /// <summary>
        /// Three ways scheduling fails: no scheduler, one returning false and one throwing.
        /// </summary>
        public static IEnumerable<object[]> FailingSchedulers()
        {
            yield return new object[] { null };
            yield return new object[] { (Func<string, bool>)(p => false) };
            yield return new object[] { (Func<string, bool>)(p => throw new IOException("no")) };
        }

        [Theory]
        [MemberData(nameof(FailingSchedulers))]
        public void BundleRemove_FailedScheduleKeepsFoldersAndFails(Func<string, bool> scheduler)
        {
            string bundle = BundleWithUndeletableEntry();
            int calls = 0;

            // The scheduler is wrapped to count calls; null is passed through unchanged so Remove
            // sees no scheduler at all.
            var outcome = BundleCacheCleanup.Remove(bundle,
                scheduler == null ? null : (Func<string, bool>)(p => { calls++; return scheduler(p); }), _log.Add);

            Assert.Equal(BundleCacheOutcome.Failed, outcome);
            // After a file failure no folder is offered for scheduling.
            Assert.True(calls <= 1);
            Assert.Contains(_log, l => l.StartsWith("Bundle cache file kept; delete and schedule both failed: "));
            Assert.Contains(_log, l => l.StartsWith("Bundle cache directory kept: " + bundle + "; "));
            // No line may claim removal or scheduling once scheduling has failed.
            Assert.DoesNotContain(_log, l => l.Contains("removed") || l.Contains("scheduled for"));
        }

        [Fact]
        public void JsonLine_KeepsKeyOrderEscapesAndFormatsValues()
        {
            var fields = new List<KeyValuePair<string, object>>
            {
                F("z", "q\"b\\n\n\r\t\u0001é"),
                F("a", true),
                F("a", false),
                F("i", -5),
                F("l", 9007199254740993L),
                F("d", 0.1),
                F("nan", double.NaN),
                F("n", null),
                F("s", new[] { "x", null }),
                F("o", new List<KeyValuePair<string, object>> { F("k", 1) }),
                F("g", new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"))
            };

            Assert.Equal(
                "{\"z\":\"q\\\"b\\\\n\\n\\r\\t\\u0001é\",\"a\":true,\"a\":false,\"i\":-5,\"l\":9007199254740993," +
                "\"d\":0.1,\"nan\":null,\"n\":null,\"s\":[\"x\",null],\"o\":{\"k\":1}," +
                "\"g\":\"6f9619ff-8b86-d011-b42d-00c04fc964ff\"}",
                JsonLine.Object(fields));
        }

        [Fact]
        public void JsonLine_RoundTripsThroughJsonRead()
        {
            // Covers newline, quote, backslash, U+001F and tab, all of which must come back
            // unchanged after escaping and parsing.
            string tricky = "line1\nq\"\\ \u001f\tend";
            string json = JsonLine.Object(new List<KeyValuePair<string, object>>
            {
                F("text", tricky),
                F("user id", "spaced"),
                F("dup", "first"),
                F("dup", "second"),
                F("flag", true),
                F("num", 42L),
                F("nil", null),
                F("arr", new[] { "x" }),
                F("obj", new List<KeyValuePair<string, object>>())
            });

            // Value returns the first of duplicate names, and booleans and numbers as their JSON
            // text.
            var doc = JsonRead.Parse(json);

            Assert.Equal(tricky, JsonRead.Value(doc, "text"));
            // A name that is not a valid XML name is matched through the reader's item attribute.
            Assert.Equal("spaced", JsonRead.Value(doc, "user id"));
            Assert.Equal("first", JsonRead.Value(doc, "dup"));
            Assert.Equal("true", JsonRead.Value(doc, "flag"));
            Assert.Equal("42", JsonRead.Value(doc, "num"));
            // JSON null, arrays, objects and missing names all read as null.
            Assert.All(new[] { "nil", "arr", "obj", "missing" }, name => Assert.Null(JsonRead.Value(doc, name)));
            // An object reads as null through Value but is still reachable through Child.
            Assert.NotNull(JsonRead.Child(doc, "obj"));
        }

        /// <summary>
        /// Null, truncated JSON and an array at the top level all give null from both Parse and
        /// TopLevelValue.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("{\"a\":")]
        [InlineData("[{\"a\":1}]")]
        public void JsonRead_NonObjectOrInvalidDocumentIsNull(string json)
        {
            Assert.Null(JsonRead.Parse(json));
            Assert.Null(JsonRead.TopLevelValue(json, "a"));
        }

        /// <summary>
        /// Base64url as JWTs use it: '+' and '/' become '-' and '_', and padding is dropped.
        /// </summary>
        private static string B64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Theory]
        [InlineData("u1")]      // 12-byte payload: no padding
        [InlineData("???>>>")]  // 16 bytes: "==" restored; encodes to '_' and '-'
        [InlineData("u123")]    // 14 bytes: "=" restored
        public void JwtSubject_ReadsSubFromBase64UrlPayload(string sub)
        {
            // Only the middle payload segment matters; the header and the "sig" signature are
            // placeholders.
            string jwt = B64Url("{\"alg\":\"none\"}") + "." + B64Url("{\"sub\":\"" + sub + "\"}") + ".sig";

            Assert.Equal(sub, JwtClaims.Subject(jwt));
        }

        /// <summary>
        /// Null, a token without a third segment, an empty payload, a payload of invalid base64
        /// length and one with a character outside base64url all give null.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("h.eyJzdWIiOiJ1MSJ9")]
        [InlineData("h..s")]
        [InlineData("h.eyJzd.s")]
        [InlineData("h.e!Jz.s")]
        public void JwtSubject_MalformedTokenIsNull(string jwt)
        {
            Assert.Null(JwtClaims.Subject(jwt));
        }

        /// <summary>
        /// A payload that is not JSON, has no sub, or has a whitespace-only sub gives null.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("{\"other\":\"x\"}")]
        [InlineData("{\"sub\":\"  \"}")]
        public void JwtSubject_PayloadWithoutUsableSubIsNull(string payload)
        {
            Assert.Null(JwtClaims.Subject("h." + B64Url(payload) + ".s"));
        }
    }
}
