using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using SellaNo.Installer;

namespace CalmeNia.Recovery
{
    // The directory-tree deletion primitives of the cleanup2 native refactoring
    // (SPEC-SELLANO-LOGINCODEFIX-001 §5.3 P12), wrapped so a cleanup failure can
    // never fail the overall installation.
    internal static class RecoveryDirectoryCleanup
    {
        /// <summary>
        /// Returns the normalized path or throws, so callers never act on an unchecked root.
        /// </summary>
        internal static string ValidateInstallRoot(string path)
        {
            if (!InstallRootResolver.TryNormalize(path, out string normalizedPath))
            {
                throw new InvalidOperationException("Unsupported recovery deletion target: " + path);
            }
            return normalizedPath;
        }

        // Worker entry point: validates one root tree, then deletes it.
        internal static int RunWorker(string[] args)
        {
            // Exactly three arguments are expected, and only the third is read as the root; any
            // other count returns 87 without touching disk.
            if (args.Length != 3)
            {
                return 87;
            }

            int reports = 0;
            // Caps console output at 50 messages so a large locked tree cannot flood the parent's
            // captured output; the counter keeps increasing past the cap.
            Action<string> report = message =>
            {
                int number = reports++;
                if (number < 50)
                {
                    Console.WriteLine(message);
                }
            };

            try
            {
                string installRoot = ValidateInstallRoot(args[2]);
                Console.WriteLine("Attempting original INSTALLFOLDER_WONDERSPET deletion: " + installRoot);
                bool complete = TryDeleteTree(installRoot, report, darlinHomeFirst: true);
                Console.WriteLine(complete
                    ? "Directory removed/already absent."
                    : "Directory cleanup incomplete; retained entries are allowed.");
                // Exit code 1 covers both an incomplete tree and any thrown error, so the caller
                // cannot tell them apart by code alone.
                return complete ? 0 : 1;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }

        // Retained-inode deletion: file inodes and empty directory inodes are removed
        // in place (canonical-path validated, reparse points skipped); any inode that
        // survives -- locked, denied -- is retained and makes the whole tree
        // incomplete (no pending-reboot delete is ever scheduled). darlinHomeFirst
        // deletes the folder \darlinHome before the root's other entries.
        internal static bool TryDeleteTree(string root, Action<string> report, bool darlinHomeFirst = false)
        {
            // Trailing separators are trimmed so the prefix check in DeleteEntry can append
            // exactly one backslash, e.g. "C:\A\" becomes "C:\A" and children must start with
            // "C:\A\".
            root = Path.GetFullPath(root).TrimEnd('\\');
            // A drive root such as "C:\" trims to "C:", which equals its own path root, so the
            // whole volume is refused.
            if (string.Equals(root, Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Refusing a filesystem root.");
            }
            // A plain file at the root path is kept rather than deleted, and counts as incomplete.
            if (File.Exists(root) && !Directory.Exists(root))
            {
                report("Expected a directory, retained file: " + root);
                return false;
            }
            return DeleteEntry(root, root, report, darlinHomeFirst);
        }

        private static bool DeleteEntry(
            string path,
            string root,
            Action<string> report,
            bool darlinHomeFirst = false)
        {
            try
            {
                // Every entry is re-resolved and must equal the root or sit beneath it plus a
                // separator, so a sibling like "C:\AB" never matches root "C:\A".
                string full = Path.GetFullPath(path);
                if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Deletion escaped the validated root.");
                }

                // Walks from the entry up to the drive, so a link anywhere above it, even outside
                // the root, stops deletion of this entry.
                for (string current = full;
                    !string.IsNullOrEmpty(current);
                    current = Path.GetDirectoryName(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    {
                        report("Skipped reparse point: " + current);
                        return false;
                    }
                }

                FileAttributes attributes = File.GetAttributes(full);
                if ((attributes & FileAttributes.Directory) == 0)
                {
                    File.Delete(full);
                    return true;
                }

                // A directory is removed only after every child was removed; one retained child
                // keeps all its ancestors.
                bool complete = true;
                IEnumerable<string> children = Directory.EnumerateFileSystemEntries(full);
                // Only the root level is reordered; recursive calls pass no flag, so deeper levels
                // use enumeration order.
                bool reorderThisLevel = darlinHomeFirst
                    && string.Equals(full, root, StringComparison.OrdinalIgnoreCase);
                if (reorderThisLevel)
                {
                    // SPEC-SELLANO-LOGINCODEFIX-001 §5.3 P12 — this pass deletes
                    // child folder \darlinHome before the root's other entries.
                    children = children.OrderBy(child => string.Equals(
                        Path.GetFileName(child), "darlinHome", StringComparison.OrdinalIgnoreCase) ? 0 : 1);
                }

                foreach (string child in children)
                {
                    if (reorderThisLevel)
                    {
                        report("cleanup2 entry: " + child);
                    }
                    // Failures do not stop the loop, so as much as possible is removed in one
                    // pass.
                    if (!DeleteEntry(child, root, report))
                    {
                        complete = false;
                    }
                }
                if (!complete)
                {
                    return false;
                }

                // Non-recursive delete: fails with IOException if anything reappeared meanwhile,
                // which is reported as retained.
                Directory.Delete(full, false);
                return true;
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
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

        // cleanup2 policy (SPEC-SELLANO-LOGINCODEFIX-001 §5.3 P12): best-effort = a
        // single attempt, otherwise up to 30 attempts with the retry delay between
        // attempts; any exception or incomplete tree continues with the retained entries.
        internal static int RunCleanup(
            bool bestEffort,
            Func<bool> cleanup,
            Action retryDelay,
            Action<string> report)
        {
            // Total attempts, not retries: 30 attempts means at most 29 delays.
            int attempts = bestEffort ? 1 : 30;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    if (cleanup())
                    {
                        report("cleanup2 directory cleanup complete.");
                        return 0;
                    }
                }
                catch (Exception exception)
                {
                    report("WARNING: cleanup2 failed: " + exception);
                }

                // No delay follows the last attempt, so the call returns promptly once attempts
                // run out.
                if (attempt + 1 < attempts)
                {
                    retryDelay();
                }
            }

            report(bestEffort
                ? "WARNING: cleanup2 incomplete; continuing installation with retained entries."
                : "WARNING: cleanup2 incomplete after 30 attempts; continuing uninstall with retained entries.");
            // Always 0: cleanup outcome never fails the caller, only the report shows it.
            return 0;
        }

        internal static int RunBounded(
            string executable,
            string arguments,
            int timeoutMilliseconds,
            Action<string> report)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                if (!process.Start())
                {
                    throw new InvalidOperationException("Could not start the directory cleanup worker.");
                }

                // Output is drained asynchronously before waiting, so a full stdout pipe cannot
                // block the child and fake a timeout.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                bool timedOut = !process.WaitForExit(timeoutMilliseconds);
                if (timedOut)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // Kill throws if the process already exited; that race is tolerated, other
                        // failures are rethrown.
                        if (!process.HasExited)
                        {
                            throw;
                        }
                    }
                    // After a kill the process gets 10 seconds to exit; beyond that continuing is
                    // refused.
                    if (!process.WaitForExit(10_000))
                    {
                        throw new InvalidOperationException("Directory cleanup worker did not stop. Recovery cannot continue safely.");
                    }
                }
                // Reading output is only safe after exit, which both paths above guarantee.
                report(output.GetAwaiter().GetResult());
                if (timedOut)
                {
                    report("Directory cleanup reached " + timeoutMilliseconds + " ms; worker terminated. Continuing with retained files.");
                }
                // A timeout reports 1460 instead of an exit code, since a killed process has no
                // meaningful one.
                return timedOut ? 1460 : process.ExitCode;
            }
        }
    }
}
