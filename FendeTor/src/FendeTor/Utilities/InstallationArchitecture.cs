/*
 * Decides whether the native CPU allows the actions that install payloads. RequiresCheck picks the
 * actions to gate, and Detect asks Windows for the native machine code and maps it to
 * InstallationCpu, logging the raw values. IsSupported accepts only X64. Detect never throws: a
 * failed call or any exception becomes Unknown, which IsSupported then refuses.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Utilities
{
    /// <summary>
    /// The packages are x64 only, so the actions that install payloads are allowed only on a
    /// machine whose native CPU is x64, whatever the bitness of this process.
    /// </summary>
    internal static class InstallationArchitecture
    {
        /// <summary>
        /// The native machine is reported even when this process runs under emulation, which
        /// process bitness alone would not show.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        /// <summary>
        /// Uninstall, Cache, Layout and the other actions are not gated, so removal and layout
        /// still work on an unsupported CPU.
        /// </summary>
        internal static bool RequiresCheck(LaunchAction action)
        {
            switch (action)
            {
                case LaunchAction.Install:
                case LaunchAction.Modify:
                case LaunchAction.Repair:
                case LaunchAction.UpdateReplace:
                case LaunchAction.UpdateReplaceEmbedded:
                    return true;
                default:
                    return false;
            }
        }

        internal static InstallationCpu Detect(Action<string> log)
        {
            try
            {
                ushort processMachine, nativeMachine;
                // The call's own failure is logged with the Win32 error, since SetLastError is set
                // on the import.
                if (!IsWow64Process2(Process.GetCurrentProcess().Handle, out processMachine, out nativeMachine))
                {
                    log("Native CPU architecture: IsWow64Process2 failed with " + Marshal.GetLastWin32Error());
                    return InstallationCpu.Unknown;
                }
                // Both values are logged as four hex digits so the log can be read even when the
                // mapping below gives Unknown.
                log("Native CPU architecture: nativeMachine=0x" + nativeMachine.ToString("X4") + ", processMachine=0x" + processMachine.ToString("X4"));
                // The switch uses the native machine, not the process machine, so an x86 process
                // on an x64 machine maps to X64.
                switch (nativeMachine)
                {
                    case 0x8664: return InstallationCpu.X64;
                    case 0x014C: return InstallationCpu.X86;
                    case 0x01C4:
                    case 0xAA64: return InstallationCpu.Arm;
                    default: return InstallationCpu.Unknown;
                }
            }
            catch (Exception ex)
            {
                log("Native CPU architecture unknown: " + ex.GetType().Name + ": " + ex.Message);
                return InstallationCpu.Unknown;
            }
        }

        /// <summary>
        /// Unknown, X86 and Arm are all refused.
        /// </summary>
        internal static bool IsSupported(InstallationCpu cpu)
        {
            return cpu == InstallationCpu.X64;
        }
    }
}
