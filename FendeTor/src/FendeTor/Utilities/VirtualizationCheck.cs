/*
 * Reports whether hardware virtualization can be used, from two WMI queries: a hypervisor present
 * on the computer system, and the firmware virtualization flag of the processors. Either flag
 * makes IsAvailable true. A failed query is recorded as a diagnostic message instead of thrown,
 * and the flags gathered before the failure are kept. One log line reports both flags, the CPU
 * name and any diagnostic.
 */
using System;
using System.Management;

namespace FendeTor.Utilities
{
    /// <summary>
    /// Hardware virtualization is available when a hypervisor already runs (the firmware bit then
    /// reads false) or when the firmware has it switched on.
    /// </summary>
    internal static class VirtualizationCheck
    {
        internal static VirtualizationStatus Detect(Action<string> log)
        {
            var status = new VirtualizationStatus();
            try
            {
                // Any row reporting true sets the flag; a missing or non-bool value counts as
                // false.
                using (var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem"))
                using (var results = searcher.Get())
                    foreach (ManagementBaseObject system in results)
                        status.HypervisorPresent |= system["HypervisorPresent"] as bool? == true;
                using (var searcher = new ManagementObjectSearcher("SELECT Name, VirtualizationFirmwareEnabled FROM Win32_Processor"))
                using (var results = searcher.Get())
                    foreach (ManagementBaseObject processor in results)
                    {
                        // With several processors, the name of the last one listed is kept.
                        status.CpuName = (processor["Name"] ?? "").ToString().Trim();
                        // The firmware bit is combined across processors, so one enabled processor
                        // is enough.
                        status.FirmwareBitEnabled |= processor["VirtualizationFirmwareEnabled"] as bool? == true;
                    }
            }
            catch (Exception ex)
            {
                status.DiagnosticMessage = "WMI query failed: " + ex.GetType().Name + ": " + ex.Message;
            }
            // Evaluated after the try, so a WMI failure still yields a verdict from whatever was
            // read.
            status.IsAvailable = status.HypervisorPresent || status.FirmwareBitEnabled;
            log("Virtualization: hypervisorPresent=" + status.HypervisorPresent + ", firmwareBit=" + status.FirmwareBitEnabled +
                ", cpu=" + status.CpuName + (status.DiagnosticMessage.Length == 0 ? "" : ", " + status.DiagnosticMessage));
            return status;
        }
    }
}
