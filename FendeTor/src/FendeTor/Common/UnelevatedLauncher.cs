/*
 * Launch and OpenUrl call IsElevated each time and choose either a direct Process.Start or
 * LaunchViaShell. Caught failures come back as a LaunchResult (or false from OpenUrl) instead of
 * an exception, and LogLine formats the LaunchResult. ShellUserSid reads the account of the
 * process that owns the shell window, and ShellUserMatchesCurrent compares it with this process's
 * account. The COM interfaces declare only the methods used and reserve the vtable slots before
 * them with gap methods, so each call lands on the right slot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace FendeTor.Common
{
    // Starts programs WITHOUT the installer's own administrator privilege — i.e. as the user, the
    // way Explorer or a double-click would. When the installer runs elevated, the request goes to the
    // desktop shell window (Explorer) through ShellWindows -> SID_STopLevelBrowser -> IShellBrowser ->
    // IShellView -> GetItemObject -> Application.ShellExecute, so the program starts as the user.
    // When already unelevated this just starts the process directly.
    internal static partial class UnelevatedLauncher
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, uint pid);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returned);

        /// <summary>
        /// TokenQuery and ProcessQueryLimitedInformation are access rights. TokenUser and
        /// TokenElevation are information classes for GetTokenInformation.
        /// </summary>
        const int TokenQuery = 0x8;
        const int TokenUser = 1;
        const int TokenElevation = 20;
        const int ProcessQueryLimitedInformation = 0x1000;

        [DllImport("user32.dll")]
        static extern IntPtr GetShellWindow();

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        // FindWindowSW takes its location/root as VARIANTs, so each is declared with
        // [MarshalAs(UnmanagedType.Struct)].
        [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"),
         InterfaceType(ComInterfaceType.InterfaceIsDual)]
        interface IShellWindows
        {
            /// <summary>
            /// Reserves the eight IShellWindows vtable slots that precede FindWindowSW.
            /// </summary>
            void _VtblGap1_8();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW(
                [In, MarshalAs(UnmanagedType.Struct)] ref object location,
                [In, MarshalAs(UnmanagedType.Struct)] ref object root,
                int shellWindowClass,
                out int hwnd,
                int options);
        }

        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid service, ref Guid riid);
        }

        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellBrowser
        {
            /// <summary>
            /// Reserves the twelve slots (IOleWindow plus the browser methods) that precede
            /// QueryActiveShellView.
            /// </summary>
            void _VtblGap1_12();
            void QueryActiveShellView(out IShellView view);
        }

        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellView
        {
            /// <summary>
            /// Reserves the twelve slots that precede GetItemObject.
            /// </summary>
            void _VtblGap1_12();
            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint item, ref Guid riid);
        }

        static readonly Guid SidSTopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
        /// <summary>
        /// GetItemObject is asked for IDispatch so the result can be driven by late-bound
        /// InvokeMember calls.
        /// </summary>
        static readonly Guid IidIDispatch        = new Guid("00020400-0000-0000-C000-000000000046");

        internal static bool IsElevated()
        {
            IntPtr token;
            // An unopenable token reads as not elevated, which sends Launch down the direct path.
            if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token)) return false;
            try
            {
                int elevation; int returned;
                // TokenElevation yields a 4-byte value where nonzero means elevated. A failed
                // query also returns false.
                return GetTokenInformation(token, TokenElevation, out elevation, 4, out returned) && elevation != 0;
            }
            finally { CloseHandle(token); }
        }

        internal static string ShellUserSid()
        {
            IntPtr shell = GetShellWindow();
            // No shell window, as with no desktop, gives null.
            if (shell == IntPtr.Zero) return null;
            uint pid;
            GetWindowThreadProcessId(shell, out pid);
            IntPtr process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                IntPtr token;
                if (!OpenProcessToken(process, TokenQuery, out token)) return null;
                try
                {
                    // This first call only learns the buffer size; its false return is expected
                    // and ignored.
                    int length; GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out length);
                    IntPtr buffer = Marshal.AllocHGlobal(length);
                    try
                    {
                        if (!GetTokenInformation(token, TokenUser, buffer, length, out length)) return null;
                        // TOKEN_USER starts with a pointer to the SID. SecurityIdentifier reads it
                        // before the buffer is freed.
                        IntPtr sid = Marshal.ReadIntPtr(buffer);
                        return new SecurityIdentifier(sid).Value;
                    }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(process); }
        }

        internal static bool ShellUserMatchesCurrent()
        {
            string sid = ShellUserSid();
            // A null SID, from no shell or an inaccessible one, counts as a match.
            return sid == null || sid == WindowsIdentity.GetCurrent().User.Value;
        }

        // Run a program or document outside this process's own (possibly elevated) privilege, the
        // way Explorer or a double-click would. Missing files are skipped.
        internal static LaunchResult Launch(string file, string arguments, string workingDirectory)
        {
            // For a missing file, Mode still records which path would have been taken, with
            // Started false and Error "missing".
            if (!System.IO.File.Exists(file)) return new LaunchResult { Mode = IsElevated() ? "shell" : "direct", Error = "missing" };

            if (IsElevated()) return LaunchViaShell(file, arguments, workingDirectory);

            try
            {
                // Shell execution lets documents open in their associated program. Null arguments
                // and folder become "".
                Process.Start(new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = true, WorkingDirectory = workingDirectory ?? "" });
                return new LaunchResult { Started = true, Mode = "direct" };
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                return new LaunchResult { Mode = "direct", Error = ex.Message };
            }
        }

        // Open a URL in the default browser the same way: as the user, even when the installer is elevated.
        internal static bool OpenUrl(string url)
        {
            // URLs get no file-existence check; only the Started flag of the shell result is
            // returned.
            if (IsElevated()) return LaunchViaShell(url, "", "").Started;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException) { return false; }
        }

        // CSIDL_DESKTOP / SWC_DESKTOP / SWFO_NEEDDISPATCH / SVGIO_BACKGROUND.
        const int CsidlDesktop = 0x00000000;
        const int SwcDesktop   = 0x00000008;
        const int SwfoNeedDispatch = 0x00000001;
        const uint SvgioBackground = 0x00000000;

        // Ask the desktop shell window (owned by the user) to run it, so the program starts from
        // Explorer instead of this process.
        internal static LaunchResult LaunchViaShell(string file, string arguments, string workingDirectory)
        {
            try
            {
                IShellWindows windows = (IShellWindows)new CShellWindows();
                // The desktop is passed as a boxed int VARIANT with a null root.
                object location = CsidlDesktop;
                object root = null;
                int hwnd;
                // SwfoNeedDispatch asks for an IDispatch result. A null result means no desktop
                // window was found.
                object desktop = windows.FindWindowSW(ref location, ref root, SwcDesktop, out hwnd, SwfoNeedDispatch);
                if (desktop == null) return new LaunchResult { Mode = "shell", Error = "no shell" };

                IServiceProvider provider = (IServiceProvider)desktop;
                Guid service = SidSTopLevelBrowser;
                Guid browserId = typeof(IShellBrowser).GUID;
                // Asks the desktop's top-level browser service for IShellBrowser to reach its
                // active view.
                IShellBrowser browser = (IShellBrowser)provider.QueryService(ref service, ref browserId);
                IShellView view;
                browser.QueryActiveShellView(out view);
                Guid dispatchId = IidIDispatch;
                object folderView = view.GetItemObject(SvgioBackground, ref dispatchId);
                // Reads the view's Application object by late binding, then calls its ShellExecute
                // with the "open" verb and show command 1 (a normal window).
                object application = folderView.GetType().InvokeMember("Application", BindingFlags.GetProperty, null, folderView, null);
                application.GetType().InvokeMember("ShellExecute", BindingFlags.InvokeMethod, null, application,
                    new object[] { file, arguments ?? "", workingDirectory ?? "", "open", 1 });
                // Started only means the ShellExecute call returned without an exception.
                return new LaunchResult { Started = true, Mode = "shell" };
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidCastException || ex is TargetInvocationException || ex is MissingMethodException)
            {
                return new LaunchResult { Mode = "shell", Error = ex.GetType().Name + ": " + ex.Message };
            }
        }

        internal static string LogLine(string what, string path, LaunchResult r)
        {
            // For example, a successful shell launch gives "[Finish] launch app path=… mode=shell
            // result=started", and a missing file gives "result=skipped reason=missing".
            return "[Finish] launch " + what + " path=" + path + " mode=" + r.Mode
                + (r.Started ? " result=started" : " result=skipped reason=" + r.Error);
        }
    }
}
