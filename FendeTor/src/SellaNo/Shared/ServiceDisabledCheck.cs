/*
 * Checks whether the services in Names are set to Disabled and builds user-facing text for them.
 * FindDisabled asks a reader, such as ReadService, about each name. Guidance lists the hits.
 * FixCommand produces a PowerShell command that re-enables the first hit and prints whether that
 * worked.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;

namespace SellaNo.Shared {

    public sealed class DisabledService {
        public string Name;
        public string DisplayName;
    }

    public static class ServiceDisabledCheck {
        public static readonly string[] Names = { "AppXSvc" };

        // A null result or a failing reader counts as not disabled.
        public static List<DisabledService> FindDisabled(Func<string, Tuple<ServiceStartMode, string>> reader) {
            var disabled = new List<DisabledService>();
            foreach (var name in Names) {
                Tuple<ServiceStartMode, string> status = null;
                // Any exception from the reader, including a null reader, leaves status null, so
                // the service counts as not disabled.
                try { status = reader(name); } catch { }
                if (status != null && status.Item1 == ServiceStartMode.Disabled) {
                    disabled.Add(new DisabledService { Name = name, DisplayName = ShortDisplayName(status.Item2, name) });
                }
            }
            return disabled;
        }

        // Drops a trailing " (<short name>)" from the display name, since the message already
        // prints the short name beside it.
        static string ShortDisplayName(string displayName, string name) {
            if (string.IsNullOrEmpty(displayName)) return name;
            var suffix = " (" + name + ")";
            // For example, "Foo (AppXSvc)" with name AppXSvc gives "Foo"; a display name that is
            // only the suffix stays unchanged.
            if (displayName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && displayName.Length > suffix.Length) {
                return displayName.Substring(0, displayName.Length - suffix.Length);
            }
            return displayName;
        }

        public static Tuple<ServiceStartMode, string> ReadService(string name) {
            // Exceptions, such as those for a service that does not exist, reach the caller;
            // FindDisabled absorbs them.
            using (var controller = new ServiceController(name)) {
                return Tuple.Create(controller.StartType, controller.DisplayName);
            }
        }

        // The value read back is the registry value, not an exit code. PowerShell 5.1 has no `? :`,
        // hence if/else.
        public static string FixCommand(IList<DisabledService> disabled, string doneText, string cancelledText) {
            if (disabled == null || disabled.Count == 0) return string.Empty;
            // Only the first entry is repaired by the command.
            var key = @"SYSTEM\CurrentControlSet\Services\" + disabled[0].Name;
            return
                "try { Start-Process reg.exe -Verb RunAs -Wait -WindowStyle Hidden" +
                    " -ArgumentList 'add HKLM\\" + key + " /v Start /t REG_DWORD /d 3 /f'" +
                    " -ErrorAction Stop } catch { }; " +
                "if ((Get-ItemProperty HKLM:\\" + key + ").Start -eq 3) { '" + QuotedText(doneText) + "' }" +
                " else { '" + QuotedText(cancelledText) + "' }";
        }

        // Inside a single-quoted PowerShell string only the quote itself needs escaping.
        static string QuotedText(string value) {
            return (value ?? "").Replace("'", "''");
        }

        public static string Guidance(IList<DisabledService> disabled, string byCommandFormat, string unknownText) {
            // The output opens with a newline and ends each line with one; format argument {0} is
            // the display name and {1} the short name.
            var text = new StringBuilder("\n");
            if (disabled == null || disabled.Count == 0) {
                text.Append(unknownText).Append('\n');
            } else {
                foreach (var entry in disabled) {
                    text.AppendFormat(byCommandFormat, entry.DisplayName, entry.Name).Append('\n');
                }
            }
            return text.ToString();
        }
    }
}
