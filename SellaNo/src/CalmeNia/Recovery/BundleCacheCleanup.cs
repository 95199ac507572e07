/*
 * Deletes the cache directory of one bundle, named by its braced GUID under an absolute cache
 * root. Directory builds and checks that path. Remove then deletes files first and folders
 * deepest-first, and hands any file or folder it cannot delete to a caller-supplied scheduler such
 * as ScheduleDeleteAtRestart, which asks Windows through MoveFileEx to delete it at the next
 * restart. The result tells apart a tree that was already absent, one fully removed, one partly
 * deferred to restart, and one with entries that could be neither deleted nor scheduled.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CalmeNia.Recovery
{
    internal enum BundleCacheOutcome
    {
        Absent = 0,
        Removed = 1,
        Scheduled = 2,
        Failed = 3
    }

    internal static class BundleCacheCleanup
    {
        /// <summary>
        /// MOVEFILE_DELAY_UNTIL_REBOOT flag of MoveFileEx; with a null destination it queues the
        /// path for deletion when the system restarts.
        /// </summary>
        internal const int MoveFileDelayUntilReboot = 0x4;

        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error after
        /// a false return.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        // Package Cache directory of one external bundle: <cacheRoot>\{bundle id}.
        internal static string Directory(string cacheRoot, string bundleId)
        {
            // A relative root would resolve against the current directory, so only rooted paths
            // are accepted.
            if (string.IsNullOrWhiteSpace(cacheRoot) || !Path.IsPathRooted(cacheRoot))
                throw new ArgumentException("Package Cache root must be an absolute path: " + (cacheRoot ?? "(null)"));
            Guid identifier;
            // Format "B" accepts only the braced form such as
            // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, so bare or parenthesised GUIDs are refused;
            // re-formatting below always yields lowercase hex digits, whatever case the input
            // used.
            if (!Guid.TryParseExact(bundleId, "B", out identifier))
                throw new ArgumentException("Bundle id is not a {GUID}: " + (bundleId ?? "(null)"));
            return Path.Combine(Path.GetFullPath(cacheRoot), identifier.ToString("B"));
        }

        // Deletes every file of the directory; files that cannot be deleted are scheduled
        // for deletion at the next restart. Directories are removed only when empty afterwards.
        internal static BundleCacheOutcome Remove(string directory, Func<string, bool> scheduleDelete,
            Action<string> log)
        {
            // A missing directory is reported as Absent rather than Removed, and nothing is
            // scheduled.
            if (!System.IO.Directory.Exists(directory))
            {
                log("Bundle cache absent: " + directory);
                return BundleCacheOutcome.Absent;
            }
            bool scheduled = false;
            bool failed = false;
            // Files are handled before any folder because the non-recursive Directory.Delete below
            // fails on a folder that still holds files.
            foreach (string file in System.IO.Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // Clearing ReadOnly and other attributes first lets File.Delete remove
                    // read-only files, which it would otherwise reject with
                    // UnauthorizedAccessException.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only IO and access errors fall back to scheduling; any other exception
                    // propagates out of Remove.
                    if (TrySchedule(file, scheduleDelete))
                    {
                        scheduled = true;
                        log("Bundle cache file in use; deletion scheduled for the next restart: " + file);
                    }
                    else
                    {
                        failed = true;
                        log("Bundle cache file kept; delete and schedule both failed: " + file + "; " +
                            exception.Message);
                    }
                }
            }
            // Sorting by path length, longest first, puts every subfolder before its parent (for
            // example a\b\c before a\b), so each folder is empty when its turn comes; the root is
            // appended last.
            var folders = System.IO.Directory.GetDirectories(directory, "*", SearchOption.AllDirectories)
                .OrderByDescending(path => path.Length)
                .ToList();
            folders.Add(directory);
            foreach (string folder in folders)
            {
                try { System.IO.Directory.Delete(folder, false); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // A folder is scheduled only when some file was scheduled and none was kept,
                    // because its remaining content then disappears at restart; after any kept
                    // file the folder counts as failed.
                    if (scheduled && !failed && TrySchedule(folder, scheduleDelete))
                        log("Bundle cache directory scheduled for the next restart: " + folder);
                    else
                    {
                        failed = true;
                        log("Bundle cache directory kept: " + folder + "; " + exception.Message);
                    }
                }
            }
            // Failed takes precedence over Scheduled: a single kept entry makes the whole result
            // Failed, even if other entries were queued for restart.
            if (failed) return BundleCacheOutcome.Failed;
            log((scheduled ? "Bundle cache scheduled for deletion at the next restart: "
                           : "Bundle cache removed: ") + directory);
            return scheduled ? BundleCacheOutcome.Scheduled : BundleCacheOutcome.Removed;
        }

        /// <summary>
        /// A null scheduler, a false return or any exception from the scheduler all count as
        /// failure, so a faulty scheduler cannot abort the cleanup loops.
        /// </summary>
        private static bool TrySchedule(string path, Func<string, bool> scheduleDelete)
        {
            try { return scheduleDelete != null && scheduleDelete(path); }
            catch (Exception) { return false; }
        }

        internal static bool ScheduleDeleteAtRestart(string path)
        {
            // A null new name combined with the delay flag registers the path for deletion at
            // restart; the method returns false when the registration fails.
            return MoveFileEx(path, null, MoveFileDelayUntilReboot);
        }
    }
}
