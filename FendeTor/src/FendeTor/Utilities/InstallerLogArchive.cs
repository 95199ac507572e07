/*
 * Copies installer log files, or only their last bytes, into a snapshot directory and clears out
 * old work directories. AddTail does the copying. It maps the entry name to a path under the
 * snapshot directory, leaves an entry that already exists alone, skips directories and reparse
 * points, and copies at most maxBytes from the end of the source. AddCompanion and AddEntries both
 * go through it. AddEntries returns copies of only the entries that captured bytes, with Length
 * set to the bytes actually copied. Expected file-system exceptions are swallowed throughout, so
 * callers get 0, null or a dropped entry instead of a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FendeTor.Utilities
{
    internal static class InstallerLogArchive
    {
        /// <summary>
        /// Fixed file name of the companion log, also used as its entry name inside the snapshot.
        /// </summary>
        internal const string UninstallHelperLogName = "CalmeNia-NewUninstall.log";
        /// <summary>
        /// 5 MiB (5,242,880 bytes) is the most of the companion log's end that is kept.
        /// </summary>
        internal const long MaxCompanionBytes = 5 * 1024 * 1024;
        private const int CopyBufferBytes = 81920;

        /// <summary>
        /// Looks for the companion log in the main log's own directory. Returns null for a null or
        /// empty path, for a bare file name with no directory part, or when Path rejects the input.
        /// </summary>
        internal static string CompanionPathFor(string mainLogPath)
        {
            if (string.IsNullOrEmpty(mainLogPath)) return null;
            try
            {
                string directory = Path.GetDirectoryName(mainLogPath);
                if (string.IsNullOrEmpty(directory)) return null;
                return Path.Combine(directory, UninstallHelperLogName);
            }
            catch (Exception ex) when (IsExpectedFileException(ex))
            {
                return null;
            }
        }

        internal static long AddCompanion(string companionPath, string snapshotDirectory)
        {
            return AddTail(companionPath, snapshotDirectory, UninstallHelperLogName, MaxCompanionBytes);
        }

        /// <summary>
        /// Returns the number of bytes copied, or 0 when nothing was captured. A maxBytes of zero
        /// or less copies the whole file.
        /// </summary>
        internal static long AddTail(string sourcePath, string snapshotDirectory,
            string entryName, long maxBytes)
        {
            if (string.IsNullOrWhiteSpace(sourcePath)
                || string.IsNullOrWhiteSpace(snapshotDirectory)
                || string.IsNullOrWhiteSpace(entryName))
                return 0;
            string destination = null;
            bool wroteOutput = false;
            long written = 0;
            try
            {
                // Entry names use '/' as separator, as Whole builds "origin/name", so such entries
                // land in a subdirectory of the snapshot.
                destination = Path.Combine(snapshotDirectory,
                    entryName.Replace('/', Path.DirectorySeparatorChar));
                // An existing destination is never overwritten and counts as nothing captured, so
                // a duplicate entry name is captured only once. wroteOutput is still false here,
                // so the existing file is not deleted.
                if (File.Exists(destination)) return 0;
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                FileAttributes attributes = File.GetAttributes(sourcePath);
                // A directory or reparse point at the source path yields 0 without being opened.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return 0;
                // Sharing ReadWrite and Delete lets the log be read while another process still
                // has it open for writing or deletion.
                using (FileStream source = new FileStream(sourcePath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long length = source.Length;
                    if (length <= 0) return 0;
                    // Keeps only the last maxBytes: a 12 MiB file with a 5 MiB limit starts at 7
                    // MiB and copies 5 MiB, while a 3 MiB file starts at 0 and is copied whole.
                    long start = maxBytes > 0 ? Math.Max(0L, length - maxBytes) : 0L;
                    long toCopy = length - start;
                    source.Seek(start, SeekOrigin.Begin);
                    // CreateNew throws if the destination appeared after the existence check. That
                    // file is then left in place, because wroteOutput is not yet set.
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        // Set only once this call owns the output file, so a later failure deletes
                        // the partial copy and nothing else.
                        wroteOutput = true;
                        byte[] buffer = new byte[CopyBufferBytes];
                        while (written < toCopy)
                        {
                            // With toCopy 100,000 the first read asks for 81,920 bytes and the
                            // second for 18,080.
                            int requested = (int)Math.Min(buffer.Length, toCopy - written);
                            int read = source.Read(buffer, 0, requested);
                            // The source may end early if it shrank after Length was read;
                            // whatever was copied so far is kept.
                            if (read <= 0) break;
                            output.Write(buffer, 0, read);
                            written += read;
                        }
                    }
                }
                // An output that received no bytes is removed, so no zero-byte entry is left
                // behind.
                if (written <= 0)
                {
                    TryDeleteFile(destination);
                    return 0;
                }
                return written;
            }
            catch (Exception ex) when (IsExpectedFileException(ex))
            {
                if (wroteOutput) TryDeleteFile(destination);
                return 0;
            }
        }

        /// <summary>
        /// Source entries are not changed. An entry whose copy fails or captures nothing is dropped
        /// without any record, and Length in the copy is the captured byte count.
        /// </summary>
        internal static List<InstallerLogEntry> AddEntries(
            IEnumerable<InstallerLogEntry> entries, string snapshotDirectory)
        {
            List<InstallerLogEntry> snapped = new List<InstallerLogEntry>();
            foreach (InstallerLogEntry entry in entries)
            {
                long captured = AddTail(entry.SourcePath, snapshotDirectory, entry.EntryName, entry.TailBytes);
                if (captured <= 0) continue;
                snapped.Add(new InstallerLogEntry
                {
                    Key = entry.Key,
                    EntryName = entry.EntryName,
                    SourcePath = entry.SourcePath,
                    TailBytes = entry.TailBytes,
                    Tracked = entry.Tracked,
                    Length = captured
                });
            }
            return snapped;
        }

        /// <summary>
        /// Writes history.txt as UTF-8 without a byte-order mark, replacing any earlier one; write
        /// failures are ignored.
        /// </summary>
        internal static void WriteHistory(string snapshotDirectory, string text)
        {
            try
            {
                File.WriteAllText(Path.Combine(snapshotDirectory, "history.txt"), text,
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (IsExpectedFileException(ex)) { }
        }

        /// <summary>
        /// Deletes "darlin-installer-upload-*" directories under tempPath whose last write time is
        /// at least minimumAge before nowUtc, and returns how many were removed. A failure on one
        /// directory skips only that directory.
        /// </summary>
        internal static int DeleteStaleWorkDirectories(string tempPath, DateTime nowUtc, TimeSpan minimumAge)
        {
            int deleted = 0;
            try
            {
                foreach (string path in Directory.EnumerateDirectories(tempPath,
                    "darlin-installer-upload-*"))
                {
                    try
                    {
                        // With minimumAge of one day, a directory last written 10 hours ago is
                        // kept.
                        if (nowUtc - Directory.GetLastWriteTimeUtc(path) < minimumAge) continue;
                        Directory.Delete(path, true);
                        deleted++;
                    }
                    catch (Exception ex) when (IsExpectedFileException(ex)) { }
                }
            }
            catch (Exception ex) when (IsExpectedFileException(ex)) { }
            return deleted;
        }

        /// <summary>
        /// Exceptions not listed here propagate to the caller.
        /// </summary>
        private static bool IsExpectedFileException(Exception ex)
        {
            return ex is IOException
                || ex is UnauthorizedAccessException
                || ex is NotSupportedException
                || ex is ArgumentException
                || ex is System.Security.SecurityException;
        }

        /// <summary>
        /// Best-effort removal; any exception is ignored.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
