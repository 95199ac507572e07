using System;
using System.Globalization;
using Microsoft.Win32;

namespace SellaNo.Shared {

    /// <summary>
    /// Windows 11 (build 22000) or later is required; a build that cannot be read is not
    /// supported. A skip request allows any build.
    /// </summary>
    public static class WindowsBuildSupport {
        public const int MinimumBuild = 22000;

        /// <summary>
        /// The same reading as the preload policy's switches: 1, true or yes.
        /// </summary>
        public static bool IsTruthy(string value) {
            return PreloadPolicy.IsTruthyValue(value);
        }

        public static WindowsBuildVerdict Check(bool skipRequested, Action<string> log) {
            string build = null;
            try {
                // The registry value is not subject to the version lie of an unmanifested process.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    build = key == null ? null : key.GetValue("CurrentBuildNumber") as string;
            } catch (Exception ex) {
                log("Windows build check: cannot read CurrentBuildNumber: " + ex.Message);
            }
            var verdict = Evaluate(build, skipRequested);
            log(verdict.LogLine);
            return verdict;
        }

        public static WindowsBuildVerdict Evaluate(string build, bool skipRequested) {
            var verdict = new WindowsBuildVerdict { SkipRequested = skipRequested };
            verdict.BuildKnown = int.TryParse(build, NumberStyles.None, CultureInfo.InvariantCulture, out verdict.Build);
            verdict.Supported = verdict.BuildKnown && verdict.Build >= MinimumBuild;
            verdict.Allowed = verdict.Supported || skipRequested;
            verdict.LogLine = "Windows build check: build=" + (verdict.BuildKnown ? verdict.Build.ToString(CultureInfo.InvariantCulture) : "unknown") +
                              ", minimum=" + MinimumBuild + ", supported=" + verdict.Supported +
                              ", skipRequested=" + skipRequested + ", allowed=" + verdict.Allowed;
            return verdict;
        }
    }
}
