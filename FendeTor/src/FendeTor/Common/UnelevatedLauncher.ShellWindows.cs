using System.Runtime.InteropServices;

namespace FendeTor.Common
{
    internal static partial class UnelevatedLauncher
    {
        // The shell's ShellWindows object (CLSID_ShellWindows); cast to IShellWindows.
        [ComImport, Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
        class CShellWindows
        {
        }
    }
}
