/*
 * Builds the text of the pre-install gate log lines and judges the memory gate. Gate joins a gate
 * name, a result word and any non-empty details. The Kv overloads turn values into "key=value"
 * text in a culture-independent form. Blocked, Skipped and Result give the usual result wording.
 * EvaluateMemory returns the memory decision together with details meant for Gate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FendeTor.Utilities
{
    /// <summary>
    /// One log line per pre-install gate, always "Pre-check &lt;gate&gt;: &lt;result&gt;" followed by
    /// "; key=value" details.
    /// </summary>
    internal static class PreCheckLog
    {
        /// <summary>
        /// Allowed is the memory gate's verdict; Detail holds Kv strings to pass as Gate's details.
        /// </summary>
        internal sealed class MemoryResult
        {
            public bool Allowed;
            public string[] Detail;
        }

        /// <summary>
        /// Null or empty details are dropped. For example, Gate("Memory", "passed", "modules=2",
        /// "", "totalGb=16") gives "Pre-check Memory: passed; modules=2; totalGb=16".
        /// </summary>
        internal static string Gate(string gate, string result, params string[] details)
        {
            string line = "Pre-check " + gate + ": " + result;
            if (details != null)
                foreach (string detail in details.Where(d => !string.IsNullOrEmpty(d)))
                    line += "; " + detail;
            return line;
        }

        /// <summary>
        /// Records which dialog was meant, whether it was actually shown, and what it displayed.
        /// </summary>
        internal static string Blocked(string gate, string dialog, bool shown, string display)
        {
            return Gate(gate, "blocked", Kv("dialog", dialog), Kv("dialogShown", shown), Kv("display", display));
        }

        /// <summary>
        /// A null value is written as "(null)" so a missing value stays visible in the line.
        /// </summary>
        internal static string Kv(string key, string value)
        {
            return key + "=" + (value ?? "(null)");
        }

        internal static string Kv(string key, bool value)
        {
            return Kv(key, value ? "true" : "false");
        }

        internal static string Kv(string key, long value)
        {
            return Kv(key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// At most two decimals with a dot: 15.999 is written "16" and 7.5 as "7.5".
        /// </summary>
        internal static string Kv(string key, double value)
        {
            return Kv(key, value.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Enums print by name; a null enum also gives "(null)".
        /// </summary>
        internal static string Kv(string key, Enum value)
        {
            return Kv(key, value == null ? null : value.ToString());
        }

        internal static string Skipped(string reason)
        {
            return "skipped (" + reason + ")";
        }

        internal static string Result(bool passed)
        {
            return passed ? "passed" : "blocked";
        }

        /// <summary>
        /// All modules are summed and judged together against the minimum in GB (1024^3 bytes); a
        /// failed query blocks and is reported in the detail.
        /// </summary>
        internal static MemoryResult EvaluateMemory(IEnumerable<ulong> capacities, int minimumGb, string queryError)
        {
            // When the query itself failed, capacities are not read and the gate blocks.
            if (queryError != null)
                return new MemoryResult { Allowed = false, Detail = new[] { Kv("minimumGb", minimumGb), Kv("wmi-error", queryError) } };
            List<ulong> modules = capacities.ToList();
            // Two 8 GiB modules give 17179869184 bytes, which is 16.0 GB. Against a minimum of 16
            // that passes; 15.9 would block. With no modules the total is 0.
            double totalGb = modules.Aggregate(0UL, (sum, capacity) => sum + capacity) / (1024.0 * 1024 * 1024);
            return new MemoryResult
            {
                Allowed = totalGb >= minimumGb,
                Detail = new[] { Kv("modules", modules.Count), Kv("totalGb", totalGb), Kv("minimumGb", minimumGb) }
            };
        }
    }
}
