using System.Diagnostics;

namespace SellaNo.Shared {
    /// <summary>
    /// Starts a process with no shell and no window; stdout and stderr are redirected, and stdin is
    /// redirected and closed at once, so a child that reads input sees end-of-file instead of waiting.
    /// </summary>
    public static class EmptyInputProcess {
        public static Process Start(string fileName, string arguments, string workingDirectory) {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) {
                WorkingDirectory = workingDirectory ?? "",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.StandardInput.Close();
            return process;
        }
    }
}
