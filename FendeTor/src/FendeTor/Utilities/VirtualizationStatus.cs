/*
 * Plain mutable record of a virtualization check: three flags, a CPU name and a message, with both
 * strings starting empty rather than null.
 */
namespace FendeTor.Utilities
{
    internal sealed class VirtualizationStatus
    {
        public bool IsAvailable;
        public bool HypervisorPresent;
        public bool FirmwareBitEnabled;
        public string CpuName = "";
        public string DiagnosticMessage = "";
    }
}
