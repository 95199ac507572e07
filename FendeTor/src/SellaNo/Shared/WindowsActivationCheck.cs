/*
 * Decides whether Windows activation blocks installation by reading licensing products over WMI.
 * Evaluate does the work through query, service-state, sleep and log functions it is given, and
 * Check wires in the WMI queries and Thread.Sleep. Each attempt first waits for the licensing
 * service to leave a pending state, then queries products. A licensed row ends the loop, while no
 * licensed row or an exception leads to another attempt. Only a final NotLicensed verdict
 * disallows installation.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Threading;

namespace SellaNo.Shared {

    /// <summary>
    /// One licensing product row, filled by QueryProducts; numeric fields read as 0 when missing or
    /// unconvertible.
    /// </summary>
    public sealed class ActivationRow {
        public string Name;
        public uint LicenseStatus;
        public uint LicenseStatusReason;
        public uint GracePeriodRemaining;
        public string PartialProductKey;
    }

    /// <summary>
    /// Allowed is false only for a NotLicensed verdict; Attempts counts the attempts actually made,
    /// from 1 to MaxAttempts.
    /// </summary>
    public sealed class ActivationResult {
        public ActivationVerdict Verdict;
        public int Attempts;
        public bool Allowed;
        public string Summary = "";
    }

    public static class WindowsActivationCheck {
        public const int MaxAttempts = 3;
        public const int RetryDelayMs = 10000;
        public const int ServicePendingWaitMs = 30000;
        const int ServicePollMs = 1000;

        public const string ProductQuery =
            "SELECT Name, LicenseStatus, LicenseStatusReason, GracePeriodRemaining, PartialProductKey" +
            " FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL";

        public const string ServiceQuery =
            "SELECT State FROM Win32_Service WHERE Name = 'sppsvc'";

        /// <summary>
        /// Maps LicenseStatus codes to names for logging only; Evaluate itself tests the raw value
        /// 1.
        /// </summary>
        public static string StatusName(uint status) {
            switch (status) {
                case 0: return "Unlicensed";
                case 1: return "Licensed";
                case 2: return "OOBGrace";
                case 3: return "OOTGrace";
                case 4: return "NonGenuineGrace";
                case 5: return "Notification";
                case 6: return "ExtendedGrace";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Returns "" for codes not listed, so log lines show empty parentheses for them.
        /// </summary>
        public static string ReasonName(uint hresult) {
            switch (hresult) {
                case 0x4004F401: return "SL_I_STORE_BASED_ACTIVATION";
                case 0x4004F040: return "SL_E_VL_INFO_PRODUCT_USER_RIGHT";
                case 0xC004E003: return "SL_E_EVALUATION_FAILED";
                case 0xC004F002: return "SL_E_RIGHT_NOT_CONSUMED";
                case 0xC004F014: return "SL_E_PKEY_NOT_INSTALLED";
                case 0xC004F074: return "SL_E_VL_BINDING_SERVICE_UNAVAILABLE";
                case 0xC004F075: return "SL_E_SERVICE_STOPPING";
                case 0xC004F07B: return "SL_E_SERVICE_RUNNING";
                case 0xC004F200: return "SL_E_NOT_GENUINE";
                default: return "";
            }
        }

        public static ActivationResult Evaluate(Func<IList<ActivationRow>> query,
                                                Func<string> serviceState,
                                                Action<int> sleep,
                                                Action<string> log) {
            // Only query is required; the other functions default to a fixed "unknown" state, no
            // sleeping and no logging.
            if (query == null) throw new ArgumentNullException("query");
            if (serviceState == null) serviceState = () => "unknown";
            if (sleep == null) sleep = _ => { };
            if (log == null) log = _ => { };

            var result = new ActivationResult();
            var verdict = ActivationVerdict.Undetermined;
            for (var attempt = 1; attempt <= MaxAttempts; attempt++) {
                result.Attempts = attempt;
                // The state the query below runs against, read once per attempt.
                var state = SettledServiceState(serviceState, sleep, log);
                var prefix = "Windows activation check attempt " + attempt + ": sppsvc=" + state + "; ";
                try {
                    // A null result counts as zero rows, which gives NotLicensed.
                    var rows = query() ?? new List<ActivationRow>();
                    var summary = new StringBuilder(prefix).Append("rows=").Append(rows.Count);
                    var activated = false;
                    foreach (var row in rows) {
                        summary.Append("; ").Append(Describe(row));
                        // SL_LICENSE_STATUS_LICENSED.
                        if (row.LicenseStatus == 1) activated = true;
                    }
                    log(summary.ToString());
                    // The verdict is overwritten on every attempt, so the last one counts:
                    // NotLicensed, then an exception, then another exception ends as Undetermined
                    // and allowed.
                    verdict = activated ? ActivationVerdict.Licensed : ActivationVerdict.NotLicensed;
                    if (activated) break; // decided; no point asking again
                } catch (Exception ex) {
                    // Logged unsigned in hex, with its ReasonName if it has one.
                    var hr = unchecked((uint)ex.HResult);
                    log(prefix + "exception " + ex.GetType().Name +
                        " 0x" + hr.ToString("X8") + " (" + ReasonName(hr) + "): " + ex.Message);
                    verdict = ActivationVerdict.Undetermined;
                }
                // Nothing to retry after the last attempt.
                if (attempt < MaxAttempts) sleep(RetryDelayMs);
            }

            result.Verdict = verdict;
            result.Allowed = verdict != ActivationVerdict.NotLicensed;
            // For example: "Windows activation check: verdict=Licensed after 1 attempt(s);
            // allowed=True"; the warning is added only for Undetermined.
            result.Summary = "Windows activation check: verdict=" + verdict +
                " after " + result.Attempts + " attempt(s); allowed=" + result.Allowed +
                (verdict == ActivationVerdict.Undetermined
                    ? "; WARNING: the activation state could not be read, installation continues"
                    : "");
            log(result.Summary);
            return result;
        }

        static bool IsPending(string state) {
            return string.Equals(state, "Start Pending", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(state, "Stop Pending", StringComparison.OrdinalIgnoreCase);
        }

        static string ReadState(Func<string> serviceState) {
            // A null state reads as "unknown"; an exception becomes text naming it, which is never
            // pending, so no waiting follows.
            try { return serviceState() ?? "unknown"; }
            catch (Exception ex) {
                return "unknown (" + ex.GetType().Name + " 0x" + unchecked((uint)ex.HResult).ToString("X8") + ")";
            }
        }

        static string SettledServiceState(Func<string> serviceState, Action<int> sleep, Action<string> log) {
            var state = ReadState(serviceState);
            if (!IsPending(state)) return state;
            log("Windows activation check: sppsvc is " + state + "; waiting for it to settle");
            // Polls once a second, at most 30 times; a state still pending afterwards is returned,
            // and the query runs anyway.
            for (var waited = 0; waited < ServicePendingWaitMs; waited += ServicePollMs) {
                sleep(ServicePollMs);
                state = ReadState(serviceState);
                if (!IsPending(state)) break;
            }
            return state;
        }

        static string Describe(ActivationRow row) {
            return row.Name +
                " status=" + row.LicenseStatus + " (" + StatusName(row.LicenseStatus) + ")" +
                " reason=0x" + row.LicenseStatusReason.ToString("X8") +
                " (" + ReasonName(row.LicenseStatusReason) + ")" +
                " grace=" + row.GracePeriodRemaining +
                " key=" + row.PartialProductKey;
        }

        /// <summary>
        /// The production entry uses real WMI queries and a blocking Thread.Sleep, so it can take
        /// nearly two minutes in the worst case.
        /// </summary>
        public static ActivationResult Check(Action<string> log) {
            return Evaluate(QueryProducts, QueryServiceState, ms => Thread.Sleep(ms), log);
        }

        static IList<ActivationRow> QueryProducts() {
            var rows = new List<ActivationRow>();
            // The searcher, the collection and each ManagementObject are disposed; missing string
            // properties become null, and numbers go through ToUInt.
            using (var searcher = new ManagementObjectSearcher(ProductQuery)) {
                using (var collection = searcher.Get()) {
                    foreach (ManagementObject item in collection) {
                        using (item) {
                            rows.Add(new ActivationRow {
                                Name = item["Name"] as string,
                                LicenseStatus = ToUInt(item["LicenseStatus"]),
                                LicenseStatusReason = ToUInt(item["LicenseStatusReason"]),
                                GracePeriodRemaining = ToUInt(item["GracePeriodRemaining"]),
                                PartialProductKey = item["PartialProductKey"] as string,
                            });
                        }
                    }
                }
            }
            return rows;
        }

        static string QueryServiceState() {
            using (var searcher = new ManagementObjectSearcher(ServiceQuery)) {
                using (var collection = searcher.Get()) {
                    foreach (ManagementObject item in collection) {
                        using (item) {
                            // Only the first matching service row is used; no row gives "not
                            // found".
                            return item["State"] as string ?? "unknown";
                        }
                    }
                }
            }
            return "not found";
        }

        static uint ToUInt(object value) {
            // Null or unconvertible values give 0, which StatusName shows as Unlicensed and which
            // never counts as activated.
            if (value == null) return 0;
            try { return Convert.ToUInt32(value); } catch { return 0; }
        }
    }
}
