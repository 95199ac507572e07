/*
 * Runs an install-recovery session and deletes an install tree within narrow bounds. RecoveryEntry
 * shows a window, holds a named mutex so that only one recovery runs, and executes the workflow on
 * a background task while messages are marshalled to the text box. RunBounded starts a child
 * process, such as the cleanup worker, with a timeout and collects its output; RunWorker validates
 * the target through InstallRootResolver before TryDeleteTree removes the entries that stay under
 * that root and lie on no reparse point. RunCleanup retries a cleanup delegate, and
 * RecoveryLogExport copies the recovery and MSI logs out of the backup directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using SellaNo.Installer;

namespace CalmeNia.Recovery
{
    internal static class RecoveryDirectoryCleanup
    {
        /// <summary>
        /// Any path that InstallRootResolver.TryNormalize rejects becomes an exception, so deletion
        /// never starts on an unsupported target.
        /// </summary>
        internal static string ValidateInstallRoot(string path)
        {
            string normalized;
            if (!InstallRootResolver.TryNormalize(path, out normalized))
                throw new InvalidOperationException("Unsupported recovery deletion target: " + path);
            return normalized;
        }

        internal static int RunWorker(string[] args)
        {
            // Exactly three arguments are required, and only the third, the target directory, is
            // read; any other count returns ERROR_INVALID_PARAMETER without touching the disk.
            if (args.Length != 3) return InstallRecovery.ERROR_INVALID_PARAMETER;
            int reports = 0;
            // Caps per-entry messages at 50 so that a large tree cannot flood the redirected
            // output; the start and result lines bypass the cap.
            Action<string> report = message =>
            {
                if (reports++ < 50) Console.WriteLine(message);
            };
            try
            {
                string target = ValidateInstallRoot(args[2]);
                Console.WriteLine("Attempting original INSTALLFOLDER_WONDERSPET deletion: " + target);
                bool complete = TryDeleteTree(target, report, true);
                Console.WriteLine(complete
                    ? "Directory removed/already absent."
                    : "Directory cleanup incomplete; retained entries are allowed.");
                // 0 means the tree is gone or was already absent; 1 means entries remained or
                // validation threw, and RunBounded hands this code back to its caller.
                return complete ? 0 : 1;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        internal static bool TryDeleteTree(string root, Action<string> report, bool darlinHomeFirst = false)
        {
            // Trailing separators are stripped so that C:\App\ and C:\App compare equal in the
            // prefix check of DeleteEntry.
            root = Path.GetFullPath(root).TrimEnd('\\');
            // For C:\ the root becomes C:, which equals its own trimmed path root, so deleting a
            // whole drive is refused.
            if (string.Equals(root, Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Refusing a filesystem root.");
            if (File.Exists(root) && !Directory.Exists(root))
            {
                report("Expected a directory, retained file: " + root);
                return false;
            }
            // The root is passed twice: once as the entry to delete and once as the bound that
            // every descendant must stay under.
            return DeleteEntry(root, root, report, darlinHomeFirst);
        }

        private static bool DeleteEntry(string path, string root, Action<string> report, bool darlinHomeFirst = false)
        {
            try
            {
                string full = Path.GetFullPath(path);
                // Appending a backslash before the prefix test stops a sibling such as C:\App2
                // from passing as inside C:\App.
                if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase) &&
                    !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Deletion escaped the validated root.");
                // Walks from the entry up through every ancestor to the drive, so a reparse point
                // anywhere on the path stops that entry's deletion and junctions or links are
                // never followed.
                for (string current = full; !string.IsNullOrEmpty(current);
                     current = Path.GetDirectoryName(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    {
                        report("Skipped reparse point: " + current);
                        return false;
                    }
                FileAttributes attributes = File.GetAttributes(full);
                // Files are deleted without clearing ReadOnly first, so a read-only file throws
                // UnauthorizedAccessException and is reported as retained.
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    File.Delete(full);
                    return true;
                }
                bool complete = true;
                var entries = Directory.EnumerateFileSystemEntries(full);
                // Only the top-level call with darlinHomeFirst set reorders and logs its entries;
                // the recursive calls omit the flag, so deeper levels keep enumeration order.
                bool firstFolder = darlinHomeFirst &&
                    string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
                // OrderBy is stable, so a child named darlinhome, in any letter case, moves to the
                // front and the rest keep their relative order.
                if (firstFolder)
                    entries = System.Linq.Enumerable.OrderBy(entries, child =>
                        string.Equals(Path.GetFileName(child), "darlinhome", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                foreach (string child in entries)
                {
                    if (firstFolder) report("cleanup2 entry: " + child);
                    // Every child is still attempted after one fails, so one pass removes as much
                    // as possible.
                    if (!DeleteEntry(child, root, report)) complete = false;
                }
                // A parent with a retained child is left in place, because the non-recursive
                // Directory.Delete would fail on it.
                if (!complete) return false;
                Directory.Delete(full, false);
                return true;
            }
            catch (FileNotFoundException) { return true; }
            catch (DirectoryNotFoundException) { return true; }
            catch (IOException exception)
            {
                report("Retained " + path + ": " + exception.Message);
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                report("Retained " + path + ": " + exception.Message);
                return false;
            }
        }

        internal static int RunCleanup(bool bestEffort, Func<bool> cleanup, Action retryDelay,
            Action<string> report)
        {
            // Best effort allows one attempt, otherwise up to 30, with retryDelay between attempts
            // but not after the last one.
            int attempts = bestEffort ? 1 : 30;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    // Only a true return ends the loop; a false return and an exception both lead
                    // to another attempt.
                    if (cleanup()) { report("cleanup2 directory cleanup complete."); return 0; }
                }
                catch (Exception exception) { report("WARNING: cleanup2 failed: " + exception); }
                if (attempt + 1 < attempts) retryDelay();
            }
            report(bestEffort
                ? "WARNING: cleanup2 incomplete; continuing installation with retained entries."
                : "WARNING: cleanup2 incomplete after 30 attempts; continuing uninstall with retained entries.");
            // Returns 0 even when cleanup stays incomplete, so retained entries never fail the
            // calling step; only the warning records it.
            return 0;
        }

        internal static int RunBounded(string executable, string arguments, int timeoutMilliseconds,
            Action<string> report)
        {
            using (var process = new Process
            {
                StartInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                }
            })
            {
                if (!process.Start())
                    throw new InvalidOperationException("Could not start the directory cleanup worker.");
                // Reading stdout asynchronously before waiting keeps the child from blocking on a
                // full pipe buffer while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                bool timedOut = !process.WaitForExit(timeoutMilliseconds);
                if (timedOut)
                {
                    // Kill throws InvalidOperationException when the process has already exited;
                    // that race is ignored, and any other cause is rethrown.
                    try { process.Kill(); }
                    catch (InvalidOperationException) { if (!process.HasExited) throw; }
                    // A worker still alive 10 seconds after Kill throws here instead of yielding a
                    // result.
                    if (!process.WaitForExit(10000))
                        throw new InvalidOperationException(
                            "Directory cleanup worker did not stop. Recovery cannot continue safely.");
                }
                report(output.GetAwaiter().GetResult());
                if (timedOut)
                    report("Directory cleanup reached " + timeoutMilliseconds +
                           " ms; worker terminated. Continuing with retained files.");
                // A timeout yields ERROR_TIMEOUT in place of the killed process's exit code.
                return timedOut ? InstallRecovery.ERROR_TIMEOUT : process.ExitCode;
            }
        }
    }

    internal static class RecoveryEntry
    {
        internal static int Run(string[] arguments)
        {
            Version version;
            if (arguments.Length != 3 || !Version.TryParse(arguments[2], out version))
                return InstallRecovery.ERROR_INVALID_PARAMETER;
            Application.EnableVisualStyles();
            int result = InstallRecovery.ERROR_INSTALL_FAILURE;
            using (var window = new Form
            {
                Text = "Darlin installation recovery",
                Width = 820,
                Height = 460,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = true,
                MaximizeBox = false
            })
            using (var output = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill
            })
            using (var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 36, Enabled = false })
            {
                bool running = true;
                output.Font = new System.Drawing.Font("Segoe UI", 10);
                window.Controls.Add(output);
                window.Controls.Add(close);
                close.Click += delegate { window.Close(); };
                // Closing is cancelled while the task runs, and running is cleared only after the
                // task returns, so the window cannot be closed mid-recovery.
                window.FormClosing += delegate(object s, FormClosingEventArgs e) { if (running) e.Cancel = true; };
                Action<string> report = delegate(string message)
                {
                    // BeginInvoke posts the append to the UI thread, because report is called from
                    // the Task.Run thread and must not touch the text box directly.
                    window.BeginInvoke((Action)(() => output.AppendText(message + Environment.NewLine)));
                };
                window.Shown += async delegate
                {
                    result = await Task.Run(() =>
                    {
                        try
                        {
                            bool created;
                            // Asks for initial ownership of the named mutex; created is false when
                            // the name already exists, and then this process does not own it.
                            using (var mutex = new System.Threading.Mutex(true, RecoveryState.MutexName, out created))
                            {
                                if (!created)
                                {
                                    report("Another recovery is running.");
                                    return InstallRecovery.ERROR_INSTALL_ALREADY_RUNNING;
                                }
                                try
                                {
                                    using (var recovery = new InstallRecovery(version, report))
                                    {
                                        // Exceptions from the workflow go to recovery.Failure
                                        // while the recovery is still open; exceptions outside it,
                                        // such as from the constructor, are only written to the
                                        // window.
                                        try { return RecoveryWorkflow.Execute(recovery); }
                                        catch (Exception exception) { recovery.Failure(exception); return InstallRecovery.ERROR_INSTALL_FAILURE; }
                                    }
                                }
                                finally { mutex.ReleaseMutex(); }
                            }
                        }
                        catch (Exception exception) { report(exception.ToString()); return InstallRecovery.ERROR_INSTALL_FAILURE; }
                    });
                    running = false;
                    // On success the window closes by itself; any other code keeps it open with
                    // guidance and enables Close.
                    if (result == 0) window.Close();
                    else
                    {
                        output.AppendText(Environment.NewLine + "Recovery stopped. Exit code: " + result + Environment.NewLine);
                        // Reboot-required, timeout and already-running codes advise a reboot and a
                        // rerun; any other code says installation will not start.
                        if (result == InstallRecovery.ERROR_SUCCESS_REBOOT_REQUIRED || result == InstallRecovery.ERROR_TIMEOUT || result == InstallRecovery.ERROR_INSTALL_ALREADY_RUNNING)
                            output.AppendText("Do not start another installation. Reboot, then run the NEW installer with -recoverinstall again." + Environment.NewLine);
                        else output.AppendText("Installation will not start. Keep Recovery.log and the MSI logs for diagnosis." + Environment.NewLine);
                        output.AppendText("The old Operator service may remain disabled until recovery/reinstallation succeeds." + Environment.NewLine);
                        close.Enabled = true;
                    }
                };
                Application.Run(window);
            }
            return result;
        }
    }

    // Copies the Recovery session log and every MSI verbose log from the private backup
    // directory into a temp directory.
    internal static class RecoveryLogExport
    {
        internal const string RecoveryLogName = "CalmeNia-NewUninstall-recovery.log";
        private const string MsiLogSuffix = "-uninstall.log";

        internal static string MsiLogName(string productCode)
        {
            return "CalmeNia-NewUninstall-msi-" + productCode + ".log";
        }

        internal static System.Collections.Generic.List<string> Copy(
            string directoryPath, string tempDirectory, Action<string> log)
        {
            var names = new System.Collections.Generic.List<string>();
            // A missing backup directory returns an empty list instead of throwing, and so does a
            // listing error below.
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
            {
                log("Recovery log export skipped; backup directory unavailable: " +
                    (directoryPath ?? "(none)"));
                return names;
            }
            string[] files;
            try { files = Directory.GetFiles(directoryPath); }
            catch (Exception exception)
            {
                log("Recovery log export skipped; cannot list " + directoryPath + ": " +
                    exception.Message);
                return names;
            }
            // GetFiles does not recurse, so logs in subdirectories are not exported.
            foreach (string source in files)
            {
                string file = Path.GetFileName(source);
                string target;
                // Only Recovery.log and files ending in "-uninstall.log" are copied. An MSI log is
                // renamed by its prefix, for example "X-uninstall.log" becomes
                // "CalmeNia-NewUninstall-msi-X.log".
                if (string.Equals(file, InstallRecovery.LogName, StringComparison.OrdinalIgnoreCase))
                    target = RecoveryLogName;
                else if (file.EndsWith(MsiLogSuffix, StringComparison.OrdinalIgnoreCase))
                    target = MsiLogName(file.Substring(0, file.Length - MsiLogSuffix.Length));
                else continue;
                try
                {
                    // An existing target is overwritten; a failed copy is logged and skipped, so
                    // only the names actually copied are returned.
                    File.Copy(source, Path.Combine(tempDirectory, target), true);
                    names.Add(target);
                    log("Recovery log exported: " + target);
                }
                catch (Exception exception)
                {
                    log("Recovery log export skipped; " + file + ": " + exception.Message);
                }
            }
            return names;
        }
    }
}
