using System;
using System.Collections.Generic;
using System.Globalization;

namespace SellaNo.Installer
{
    /// <summary>
    /// Pure, Burn-free policy for resume gating and the LastApply record.
    /// A Burn resume type of RebootPending means a reboot had not taken place
    /// when the run was interrupted; such a launch is blocked unless it is an
    /// uninstall.
    /// </summary>
    internal static class ResumeGate
    {
        // Burn resume type values (WixBundleResumeMode).
        internal const int BurnResumeNone = 0;
        internal const int BurnResumeInvalid = 1;
        internal const int BurnResumeInterrupted = 2;
        internal const int BurnResumeRebootPending = 3;
        internal const int BurnResumeReboot = 4;
        internal const int BurnResumeSuspend = 5;
        internal const int BurnResumeArp = 6;

        /// <summary>Burn ERROR_FAIL_NO_ACTION_REBOOT.</summary>
        internal const int ErrorFailNoActionReboot = 350;

        /// <summary>ERROR_SUCCESS_REBOOT_REQUIRED.</summary>
        internal const int ExitCodeRestartRequired = 3010;

        internal const string BlockedLogLine =
            "Resume blocked: reboot has not taken place (burn resume=RebootPending)";

        internal const string LaunchBlockedLogLine =
            "Launch blocked: reboot has not taken place (burn resume=RebootPending)";

        internal const string RunOnceReregisteredLogLine =
            "Resume RunOnce re-registered under HKCU";

        internal const string RunOnceReregisterFailedLogLine =
            "Resume RunOnce re-registration under HKCU failed";

        internal const string LastApplyKeyPath =
            @"Software\Sellano\Installer\LastApply";

        /// <summary>ISO-8601 UTC, second precision.</summary>
        private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>
        /// Decides whether this install may continue.
        /// <paramref name="isUninstallLaunch" /> is true for an uninstall launch,
        /// which is never locked out by a stale resume record.
        /// </summary>
        internal static ResumeGateDecision Decide(
            bool isResumeInstall, int burnResumeType, bool isUninstallLaunch)
        {
            // An uninstall always continues, even with a pending reboot, so a stale resume record
            // can never stop removal.
            if (isUninstallLaunch || burnResumeType != BurnResumeRebootPending)
            {
                return ResumeGateDecision.Continue;
            }
            // A blocked resume-install launch maps to BlockedButRunOnceAbsent; any other blocked
            // launch maps to BlockedAndRemove.
            return isResumeInstall
                ? ResumeGateDecision.BlockedButRunOnceAbsent
                : ResumeGateDecision.BlockedAndRemove;
        }

        /// <summary>
        /// An explicit /uninstall command line OR Burn reporting the Uninstall
        /// action.
        /// </summary>
        internal static bool IsUninstallLaunch(bool newUninstallMode, bool burnActionIsUninstall)
        {
            return newUninstallMode || burnActionIsUninstall;
        }

        /// <summary>
        /// The runOnce=present or runOnce=absent suffix records which body text the user was shown.
        /// </summary>
        internal static string LaunchBlockedLog(bool resumeRunOncePresent)
        {
            return LaunchBlockedLogLine
                + " runOnce=" + (resumeRunOncePresent ? "present" : "absent");
        }

        /// <summary>Body text for the blocked launch: one text while a RunOnce
        /// resume is registered, the other otherwise.</summary>
        internal static string LaunchBlockedBody(
            bool resumeRunOncePresent, string continuesAutomaticallyBody, string runAgainBody)
        {
            return resumeRunOncePresent ? continuesAutomaticallyBody : runAgainBody;
        }

        /// <summary>
        /// ERROR_FAIL_NO_ACTION_REBOOT as a plain code or as its HRESULT.
        /// </summary>
        internal static bool IsRebootNotTakenStatus(int status)
        {
            // 0x8007015E is the Win32-facility HRESULT of 350 (0x15E), so both the plain code and
            // its HRESULT form are matched.
            return status == ErrorFailNoActionReboot
                || status == unchecked((int)0x8007015E);
        }

        /// <summary>
        /// A reboot-not-taken status is not recorded as the last apply.
        /// </summary>
        internal static bool ShouldRecordApply(int status)
        {
            // A reboot-not-taken status does not overwrite the record, so the previous real result
            // stays in LastApply.
            return !IsRebootNotTakenStatus(status);
        }

        /// <summary>RunOnce value that resumes the install.</summary>
        internal static string RunOnceCommand(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) { return null; }
            // The path is quoted so a path containing spaces, such as Program Files, stays one
            // argument.
            return "\"" + exePath + "\" /resumeinstall";
        }

        internal static string Hex(int status)
        {
            // The cast to uint prints a negative HRESULT as its unsigned hex, so -2147024546
            // becomes "0x8007015E".
            return "0x" + ((uint)status).ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>Registry value name -> string value.</summary>
        internal static Dictionary<string, string> ToRegistryValues(LastApplyRecord record)
        {
            return new Dictionary<string, string>
            {
                { "Status", Hex(record.Status) },
                { "ErrorCode", record.ErrorCode.ToString(CultureInfo.InvariantCulture) },
                { "PackageId", record.PackageId ?? "" },
                { "Restart", record.Restart ?? "" },
                { "Action", record.Action ?? "" },
                { "BundleVersion", record.BundleVersion ?? "" },
                { "TimeUtc", record.TimeUtc.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture) }
            };
        }

        /// <summary>
        /// Returns null when the record is malformed rather than crashing on a
        /// hand-edited or partial registry value.
        /// </summary>
        internal static LastApplyRecord FromRegistryValues(Func<string, string> read)
        {
            // Status must round-trip the Hex format: a 0x prefix and up to 8 hex digits. Anything
            // else rejects the whole record.
            string raw = read("Status");
            uint status;
            if (string.IsNullOrEmpty(raw)
                || !raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !uint.TryParse(raw.Substring(2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out status))
            {
                return null;
            }
            DateTime time;
            // AssumeUniversal with AdjustToUniversal keeps the parsed value in UTC instead of
            // shifting it to local time.
            if (!DateTime.TryParseExact(read("TimeUtc") ?? "", UtcFormat,
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                return null;
            }
            int errorCode;
            // An unparsable or missing ErrorCode becomes 0, which means none, instead of rejecting
            // the record.
            int.TryParse(read("ErrorCode") ?? "", NumberStyles.Integer,
                CultureInfo.InvariantCulture, out errorCode);
            return new LastApplyRecord
            {
                Status = unchecked((int)status),
                ErrorCode = errorCode,
                PackageId = read("PackageId") ?? "",
                Restart = read("Restart") ?? "",
                Action = read("Action") ?? "",
                BundleVersion = read("BundleVersion") ?? "",
                TimeUtc = DateTime.SpecifyKind(time, DateTimeKind.Utc)
            };
        }

        /// <summary>The log line carries UTC plus the local time.</summary>
        internal static string LastApplyLogLine(LastApplyRecord record)
        {
            if (record == null)
            {
                return "Last apply: none recorded";
            }
            // A negative status (high bit set) is an HRESULT failure; zero and positive values are
            // reported as succeeded.
            return "Last apply: status=" + Hex(record.Status)
                + " (" + (record.Status < 0 ? "failed" : "succeeded") + ")"
                + " errorCode=" + record.ErrorCode.ToString(CultureInfo.InvariantCulture)
                + " package=" + (string.IsNullOrEmpty(record.PackageId) ? "-" : record.PackageId)
                + " restart=" + record.Restart
                + " action=" + record.Action
                + " version=" + record.BundleVersion
                + " time=" + record.TimeUtc.ToString(UtcFormat, CultureInfo.InvariantCulture)
                + " local=" + record.TimeUtc.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        }

        /// <summary>User-facing line; empty when nothing is recorded.</summary>
        internal static string PlayerLastApplyText(
            LastApplyRecord record, string failedTemplate, string succeededTemplate)
        {
            if (record == null)
            {
                return "";
            }
            string local = record.TimeUtc.ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string pkg = string.IsNullOrEmpty(record.PackageId) ? "-" : record.PackageId;
            // The failed template gets {0}=local time, {1}=hex status and {2}=package. The
            // succeeded template gets only {0}.
            if (record.Status < 0)
            {
                return string.Format(CultureInfo.InvariantCulture, failedTemplate,
                    local, Hex(record.Status), pkg);
            }
            return string.Format(CultureInfo.InvariantCulture, succeededTemplate, local);
        }
    }

    internal sealed class LastApplyRecord
    {
        public int Status;            // HRESULT, stored as int
        public int ErrorCode;         // 0 = none
        public string PackageId;
        public string Restart;
        public string Action;
        public string BundleVersion;
        public DateTime TimeUtc;
    }
}
