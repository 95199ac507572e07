/*
 * Builds the ordered first-run commands and runs them through caller-supplied delegates, reporting
 * the first nonzero exit as the status. Status and progress travel as single ';'-separated
 * key=value lines that carry a UTC timestamp to the second. StatusLine and ProgressLine write
 * these lines, and the TryParse methods read them back, rejecting any line not in exactly that
 * shape. DetailToKeep lets a writer carry an earlier detail forward while the step and exit stay
 * the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SellaNo.Shared {
    public sealed class FirstRunStep {
        public string Name;
        public string Arguments;
        // A step with this set reports exit 1641 as 3010.
        public bool MayNeedRestart;
    }

    public static class FirstRunPlan {
        public const int ExitRestartRequired = 3010;
        const int ExitRestartInitiated = 1641;
        public const int ExitFilesMissing = 52;
        public const int ExitOtherAccount = 53;
        public const int ExitOneApiDownloadFailed = 60;
        public const int ExitOneApiHashMismatch = 61;
        public const int ExitOneApiInstallFailed = 62;
        public const int ExitOneApiDiskSpace = 63;
        const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Paths and versions pass through Quote so that spaces survive the command line. The
        /// oneapi step is added last, and only when OneApiPayload.Needed accepts aiEnv, so the list
        /// holds four or five steps.
        /// </summary>
        public static IList<FirstRunStep> Steps(string installRoot, string bundleVersion, string podmanVersion, string aiEnv) {
            var q = Quote(installRoot);
            var bundle = Quote(bundleVersion);
            var podman = Quote(podmanVersion);
            var steps = new List<FirstRunStep>();
            steps.Add(new FirstRunStep { Name = "phase1", MayNeedRestart = true,
                Arguments = "bolt phase1 /firstrun /bundleVersion " + bundle + " /installPath " + q + " /resumeinstall 0 /skipWindowsBuildCheck 0" });
            steps.Add(new FirstRunStep { Name = "tools", MayNeedRestart = true,
                Arguments = "bolt tools /firstrun /bundleVersion " + bundle + " /installPath " + q + " /resumeinstall 0 /requiredPodmanVersion " + podman });
            steps.Add(new FirstRunStep { Name = "machine", MayNeedRestart = false,
                Arguments = "bolt machine /firstrun /bundleVersion " + bundle + " /installPath " + q + " /resumeinstall 0" });
            steps.Add(new FirstRunStep { Name = "msix", MayNeedRestart = false, Arguments = "init addMsix /installPath " + q });
            if (OneApiPayload.Needed(aiEnv)) steps.Add(new FirstRunStep { Name = OneApiPayload.StepName, MayNeedRestart = false,
                Arguments = "preload oneapi /installPath " + q });
            return steps;
        }

        public static bool IsOneApiFailure(int exit) {
            // The range runs from ExitOneApiDownloadFailed through ExitOneApiDiskSpace, both
            // inclusive.
            return exit >= ExitOneApiDownloadFailed && exit <= ExitOneApiDiskSpace;
        }

        // Runs every step in order, stopping at the first failure.
        public static int Run(IList<FirstRunStep> steps, Func<FirstRunStep, int> execute, Action<string, int> status, Action<string> log) {
            foreach (var step in steps) {
                log("First-run step '" + step.Name + "' start.");
                var exit = execute(step);
                log("First-run step '" + step.Name + "' end, exit=" + exit + ".");
                if (exit == 0) continue;
                // Only steps marked MayNeedRestart fold ExitRestartInitiated into
                // ExitRestartRequired. For example, if machine returns 1641, 1641 is reported
                // unchanged. Either way the run stops here.
                if (step.MayNeedRestart && (exit == ExitRestartRequired || exit == ExitRestartInitiated)) exit = ExitRestartRequired;
                // The status callback gets the failing step's name and its possibly remapped exit.
                // A run with no failure reports step "done" with 0 instead.
                status(step.Name, exit);
                return exit;
            }
            status("done", 0);
            return 0;
        }

        public static int ExitAfterTools(int stepExit, bool installersPresent) {
            // An exit of 0 or either restart code passes through unchanged. Any other exit becomes
            // ExitFilesMissing unless installersPresent is true. For example, exit 5 gives 52 with
            // no installers and stays 5 when they are present.
            return stepExit == 0 || stepExit == ExitRestartRequired || stepExit == ExitRestartInitiated || installersPresent ? stepExit : ExitFilesMissing;
        }

        public static string StatusLine(string step, int exit, DateTime utc) {
            return StatusLine(step, exit, utc, null);
        }

        public static string StatusLine(string step, int exit, DateTime utc, string detail) {
            // The result reads step=<name>;exit=<code>;time=<UTC>, with a fourth detail= field
            // only when the cleaned detail is not empty.
            string line = "step=" + step + ";exit=" + exit.ToString(CultureInfo.InvariantCulture) + ";time=" + Time(utc);
            string note = CleanDetail(detail);
            return note.Length == 0 ? line : line + ";detail=" + note;
        }

        // The detail rides ';'-separated on one line, so a ';' inside it would split the field on read-back.
        public static string CleanDetail(string detail) {
            return (detail ?? "").Replace(';', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        public static bool TryParseStatus(string line, out string step, out int exit) {
            return TryParseStatus(line, out step, out exit, out _);
        }

        public static bool TryParseStatus(string line, out string step, out int exit, out string detail) {
            step = null;
            exit = 0;
            detail = null;
            if (line == null) return false;
            var fields = line.Trim().Split(';');
            // Only three or four fields are accepted and the step name must not be empty. A detail
            // holding ';' would fail this check, which is why CleanDetail strips it on write.
            if ((fields.Length != 3 && fields.Length != 4) || !fields[0].StartsWith("step=", StringComparison.Ordinal) || fields[0].Length == 5) return false;
            if (!fields[1].StartsWith("exit=", StringComparison.Ordinal)) return false;
            if (!fields[2].StartsWith("time=", StringComparison.Ordinal)) return false;
            if (fields.Length == 4 && !fields[3].StartsWith("detail=", StringComparison.Ordinal)) return false;
            // A leading sign is allowed, so negative exit codes parse. The timestamp must match
            // TimeFormat exactly, though its value is thrown away.
            if (!int.TryParse(fields[1].Substring(5), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)) return false;
            if (!TryTime(fields[2].Substring(5), out _)) return false;
            step = fields[0].Substring(5);
            exit = number;
            if (fields.Length == 4) detail = fields[3].Substring(7);
            return true;
        }

        public static string DetailToKeep(string existingLine, string step, int exit) {
            if (!TryParseStatus(existingLine, out var seenStep, out var seenExit, out var seenNote)) return null;
            // Returns the earlier detail only when the old line parses and names the same step and
            // exit. Otherwise it returns null, so a changed outcome drops the stale detail.
            return seenStep == step && seenExit == exit ? seenNote : null;
        }

        public static string ProgressLine(string step, int percent, string phase, DateTime utc) {
            // Out-of-range values are clamped, so -5 becomes 0 and 140 becomes 100. That keeps the
            // number within what TryParseProgress accepts: no sign and no value over 100.
            int clamped = percent < 0 ? 0 : percent > 100 ? 100 : percent;
            return "step=" + step + ";progress=" + clamped.ToString(CultureInfo.InvariantCulture) + ";phase=" + phase + ";time=" + Time(utc);
        }

        // False for a line ProgressLine did not write.
        public static bool TryParseProgress(string line, out string step, out int percent, out string phase, out DateTime utc) {
            step = phase = null;
            percent = 0;
            utc = DateTime.MinValue;
            if (line == null) return false;
            var fields = line.Trim().Split(';');
            if (fields.Length != 4) return false;
            if (!fields[0].StartsWith("step=", StringComparison.Ordinal) || fields[0].Length == 5) return false;
            if (!fields[1].StartsWith("progress=", StringComparison.Ordinal)) return false;
            if (!fields[2].StartsWith("phase=", StringComparison.Ordinal) || fields[2].Length == 6) return false;
            if (!fields[3].StartsWith("time=", StringComparison.Ordinal)) return false;
            // NumberStyles.None refuses signs and whitespace, which matches the clamped
            // non-negative number that ProgressLine writes.
            if (!int.TryParse(fields[1].Substring(9), NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number > 100) return false;
            if (!TryTime(fields[3].Substring(5), out utc)) return false;
            step = fields[0].Substring(5);
            percent = number;
            phase = fields[2].Substring(6);
            return true;
        }

        static string Time(DateTime utc) { return utc.ToUniversalTime().ToString(TimeFormat, CultureInfo.InvariantCulture); }
        /// <summary>
        /// AssumeUniversal together with AdjustToUniversal keeps the parsed time in UTC instead of
        /// shifting it to local time.
        /// </summary>
        static bool TryTime(string text, out DateTime utc) { return DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc); }

        // A C-runtime command line: one backslash run before the closing quote would swallow it, so such a run is doubled once.
        static string Quote(string value) {
            // A null value becomes an empty quoted argument.
            value = value ?? "";
            int trailing = 0;
            while (trailing < value.Length && value[value.Length - 1 - trailing] == '\\') trailing++;
            return "\"" + value + new string('\\', trailing) + "\"";
        }
    }
}
