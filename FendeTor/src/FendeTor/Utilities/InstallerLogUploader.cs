/*
 * Packages installer logs into a ZIP archive and uploads it with an HTTP PUT to a URL that an
 * HTTPS endpoint hands out through a POST. UploadAsync handles one main log: it validates the
 * path, name and size, snapshots the log into a fresh temp work directory beside companion files
 * picked by InstallerLogInventory, writes a history file, zips the folder and checks the archive
 * size. It then requests the upload URL, PUTs the archive and records the uploaded entries in a
 * state file. UploadPendingAsync follows the same zip-and-upload path for earlier logs chosen
 * through that state file. Both share one HttpClient, a 60-second linked timeout, a retrying send
 * and a lock around state-file writes, and they turn exceptions from those steps into
 * InstallerLogUploadResult values.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using FendeTor.Common.Login;

namespace FendeTor.Utilities
{
    /// <summary>
    /// Immutable outcome of an upload attempt. The constructor is private, so instances come only
    /// from Success, Failure and OutboundDisabled, and Code is "OK" exactly when Succeeded is true.
    /// </summary>
    internal sealed class InstallerLogUploadResult
    {
        /// <summary>
        /// Code used by OutboundDisabled. It is public so a caller can compare Code against it and
        /// tell a deliberate skip from a real failure.
        /// </summary>
        public const string OutboundDisabledCode = "OUTBOUND_DISABLED";

        private InstallerLogUploadResult(bool succeeded, string code, string message)
        {
            Succeeded = succeeded;
            Code = code;
            Message = message;
        }

        public bool Succeeded { get; }

        public string Code { get; }

        public string Message { get; }

        /// <summary>
        /// Builds the success message piece by piece. The server filename clause appears only when
        /// the sanitized name is non-empty; for example, 3 entries of 1200 bytes in total end the
        /// message with " Entries: 3 (1200 bytes).".
        /// </summary>
        public static InstallerLogUploadResult Success(
            string requestedFileName,
            string serverFileName,
            int entries,
            long totalBytes)
        {
            string message = "Installer log upload completed. Requested ZIP: " + requestedFileName + ".";
            if (!string.IsNullOrEmpty(serverFileName))
            {
                message += " Server filename: " + serverFileName + ".";
            }

            message += " Entries: " + entries + " (" + totalBytes + " bytes).";
            return new InstallerLogUploadResult(true, "OK", message);
        }

        public static InstallerLogUploadResult Failure(string code, string message)
        {
            return new InstallerLogUploadResult(false, code, message);
        }

        public static InstallerLogUploadResult OutboundDisabled()
        {
            return Failure(
                OutboundDisabledCode,
                "Installer log upload skipped: outbound calls are disabled (NO_OUTBOUND=1).");
        }
    }

    internal static class InstallerLogUploader
    {
        /// <summary>
        /// When true, both upload methods return OutboundDisabled before touching any file or the
        /// network. It is a plain static flag with no synchronization.
        /// </summary>
        internal static bool Disabled { get; set; }

        /// <summary>
        /// Shape of the presign service's JSON reply. url must parse as an absolute HTTPS URI,
        /// while filename is optional and passes through SanitizeServerFileName.
        /// </summary>
        private sealed class PresignedUrlResponse
        {
            public string url { get; set; }
            public string filename { get; set; }
        }

        /// <summary>
        /// Serialized as the POST body, giving JSON with the keys "filename" and "contentType".
        /// </summary>
        private sealed class PresignedUrlRequest
        {
            public string filename { get; set; }
            public string contentType { get; set; }
        }

        private sealed class PresignedUploadTarget
        {
            public Uri UploadUri { get; set; }
            public string ServerFileName { get; set; }
        }

        /// <summary>
        /// Raised by CreateSnapshotAsync or ValidateArchive once a size limit is passed, and mapped
        /// to the LOG_TOO_LARGE result.
        /// </summary>
        private sealed class LogTooLargeException : Exception
        {
        }

        /// <summary>
        /// Carries a ready-made result code so the catch blocks can return it unchanged. It is used
        /// both for presign failures and for non-success responses from the PUT.
        /// </summary>
        private sealed class PresignedUrlException : Exception
        {
            public PresignedUrlException(string code, string message) : base(message)
            {
                Code = code;
            }

            public string Code { get; }
        }

        /// <summary>
        /// Total tries per request, counting the first one, so there are at most two retries, with
        /// waits of 1 s and then 2 s.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>
        /// Budget for a whole upload call. Only the awaited steps observe the token, so the
        /// synchronous zip and history writing run to completion even after the time is up.
        /// </summary>
        private static readonly TimeSpan OverallTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// 50 MiB, which is 52,428,800 bytes, applied to the raw main log both before copying and
        /// while copying.
        /// </summary>
        private const long MaxLogBytes = 50L * 1024L * 1024L;
        /// <summary>
        /// Same 50 MiB cap, applied to the compressed archive after zipping.
        /// </summary>
        private const long MaxArchiveBytes = 50L * 1024L * 1024L;
        /// <summary>
        /// Accepts only a fixed prefix, an underscore, exactly fourteen digits (the width of the
        /// yyyyMMddHHmmss stamp used elsewhere in this class) and ".log". Matching is
        /// case-sensitive, so a name ending in ".LOG" is rejected.
        /// </summary>
        private static readonly Regex InstallerLogFileNamePattern = new Regex(
            "^darlin™_\\d{14}\\.log$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// One client is shared by every upload and created when the type initializes, which runs
        /// CreateHttpClient once.
        /// </summary>
        private static readonly HttpClient Client = CreateHttpClient();
        /// <summary>
        /// Serializes the read-modify-write of the upload state file among threads of this process.
        /// </summary>
        private static readonly object UploadStateLock = new object();

        /// <summary>
        /// Convenience overload; the 60-second overall timeout still applies.
        /// </summary>
        public static Task<InstallerLogUploadResult> UploadAsync(string logFilePath, string presignedUrlEndpoint)
        {
            return UploadAsync(logFilePath, presignedUrlEndpoint, CancellationToken.None);
        }

        public static async Task<InstallerLogUploadResult> UploadAsync(
            string logFilePath,
            string presignedUrlEndpoint,
            CancellationToken cancellationToken)
        {
            if (Disabled)
            {
                return InstallerLogUploadResult.OutboundDisabled();
            }

            string sourcePath;
            string sourceFileName;
            Uri endpointUri;
            // ValidateInputs returns null when every check passes and a ready Failure result
            // otherwise. The out values are only relied on in the null case.
            InstallerLogUploadResult validationResult = ValidateInputs(
                logFilePath,
                presignedUrlEndpoint,
                out sourcePath,
                out sourceFileName,
                out endpointUri);
            if (validationResult != null)
            {
                return validationResult;
            }

            // A GUID in "N" format (32 hex digits) gives each call its own work directory, so
            // concurrent uploads never share files. The archive is written beside "source" rather
            // than inside it, so the zip never contains itself.
            string workDirectory = Path.Combine(Path.GetTempPath(), "darlin-installer-upload-" + Guid.NewGuid().ToString("N"));
            string snapshotDirectory = Path.Combine(workDirectory, "source");
            string snapshotPath = Path.Combine(snapshotDirectory, sourceFileName);
            // For example, "name.log" becomes "name.zip". The main log's name therefore drives
            // both the archive name and the name sent to the presign endpoint.
            string archiveFileName = Path.ChangeExtension(sourceFileName, ".zip");
            string archivePath = Path.Combine(workDirectory, archiveFileName);

            // The linked source fires on either the caller's cancellation or the 60-second timer.
            // The catch block later tells the two apart by checking the caller's own token.
            using (CancellationTokenSource timeoutSource =
                   CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(OverallTimeout);
                CancellationToken token = timeoutSource.Token;
                try
                {
                    Directory.CreateDirectory(snapshotDirectory);
                    // The upload works from a copy rather than from the live log, so the zip and
                    // the reported length stay consistent even if the source changes afterwards.
                    await CreateSnapshotAsync(sourcePath, snapshotPath, token).ConfigureAwait(false);

                    // Companions are looked up only in the main log's own directory, because
                    // passing null for the second directory skips the extra listing.
                    string tempDirectory = Path.GetDirectoryName(sourcePath);
                    InstallerLogSelection companions = InstallerLogInventory.SelectCompanions(
                        ListCandidates(tempDirectory, null),
                        sourceFileName);
                    // The main log is always the first entry. Its Length comes from the snapshot
                    // rather than the source, because the source may have grown after it was
                    // copied.
                    List<InstallerLogEntry> entries = new List<InstallerLogEntry>
                    {
                        new InstallerLogEntry
                        {
                            Key = "temp/" + sourceFileName,
                            EntryName = sourceFileName,
                            SourcePath = sourcePath,
                            TailBytes = 0L,
                            Tracked = true,
                            Length = new FileInfo(snapshotPath).Length
                        }
                    };
                    // Companion entries returned by AddEntries follow the main log, and all of
                    // them are later passed to RecordUploaded.
                    entries.AddRange(InstallerLogArchive.AddEntries(companions.Entries, snapshotDirectory));
                    // Sum of the uncompressed entry lengths, reported in the success message. The
                    // compressed archive size can differ from it.
                    long totalBytes = entries.Sum(e => e.Length);
                    // The history text is written into the snapshot folder before zipping so it
                    // ends up inside the archive. "finish" labels this path, while the pending
                    // path uses "startup".
                    InstallerLogArchive.WriteHistory(
                        snapshotDirectory,
                        InstallerLogInventory.FormatHistory(
                            "finish",
                            DateTime.UtcNow,
                            new InstallerLogSelection { Entries = entries, Skipped = companions.Skipped }));
                    // includeBaseDirectory: false puts the files at the zip root instead of under
                    // a "source" folder.
                    ZipFile.CreateFromDirectory(
                        snapshotDirectory, archivePath, CompressionLevel.Optimal, includeBaseDirectory: false);
                    // Throws IOException for a zero-length archive and LogTooLargeException above
                    // 50 MiB, so nothing oversized is ever sent.
                    ValidateArchive(archivePath);

                    // The presign request names the local archive file, and the service may answer
                    // with a different server-side filename.
                    PresignedUploadTarget uploadTarget = await GetPresignedUploadTargetAsync(
                        endpointUri,
                        archiveFileName,
                        token).ConfigureAwait(false);
                    await UploadArchiveAsync(archivePath, uploadTarget.UploadUri, token).ConfigureAwait(false);
                    // The state is recorded only after the PUT succeeded. Errors while writing the
                    // state file are swallowed there, so a finished upload is still reported as a
                    // success.
                    RecordUploaded(tempDirectory, entries);
                    return InstallerLogUploadResult.Success(
                        archiveFileName,
                        uploadTarget.ServerFileName,
                        entries.Count,
                        totalBytes);
                }
                catch (LogTooLargeException)
                {
                    return InstallerLogUploadResult.Failure(
                        "LOG_TOO_LARGE",
                        "The installer log exceeds the 50 MB upload limit.");
                }
                catch (OperationCanceledException)
                {
                    return InstallerLogUploadResult.Failure(
                        cancellationToken.IsCancellationRequested ? "CANCELLED" : "TIMEOUT",
                        cancellationToken.IsCancellationRequested
                            ? "Installer log upload was cancelled."
                            : "Installer log upload exceeded the 60 second timeout.");
                }
                catch (PresignedUrlException exception)
                {
                    return InstallerLogUploadResult.Failure(exception.Code, exception.Message);
                }
                catch (HttpRequestException exception)
                {
                    return InstallerLogUploadResult.Failure("NETWORK_ERROR", NetworkErrorMessage(exception));
                }
                catch (IOException)
                {
                    return InstallerLogUploadResult.Failure(
                        "FILE_IO_ERROR",
                        "Installer log archive could not be created or read for upload.");
                }
                catch (UnauthorizedAccessException)
                {
                    return InstallerLogUploadResult.Failure(
                        "FILE_ACCESS_DENIED",
                        "Installer log could not be accessed for upload.");
                }
                catch (Exception)
                {
                    return InstallerLogUploadResult.Failure(
                        "UNEXPECTED_ERROR",
                        "Installer log upload failed unexpectedly.");
                }
                finally
                {
                    // Runs on every exit from the try block, including successful returns, and
                    // removes both the snapshot and the archive.
                    TryDeleteWorkDirectory(workDirectory);
                }
            }
        }

        /// <summary>
        /// Uploads earlier logs chosen by SelectPending from one or two directories, the recorded
        /// upload state, the current main log's name and the current time. There is no main-log
        /// snapshot here; the archive gets a time-stamped "_history" name.
        /// </summary>
        public static async Task<InstallerLogUploadResult> UploadPendingAsync(
            string tempDirectory,
            string windowsTempDirectory,
            string currentMainLogPath,
            string presignedUrlEndpoint,
            CancellationToken cancellationToken)
        {
            if (Disabled)
            {
                return InstallerLogUploadResult.OutboundDisabled();
            }

            Uri endpointUri;
            // The endpoint is checked first, with the same absolute-HTTPS rule that ValidateInputs
            // applies.
            if (!Uri.TryCreate(presignedUrlEndpoint, UriKind.Absolute, out endpointUri)
                || endpointUri.Scheme != Uri.UriSchemeHttps)
            {
                return InstallerLogUploadResult.Failure("ENDPOINT_INVALID", "Installer log presigned URL endpoint must be an absolute HTTPS URL.");
            }
            if (string.IsNullOrWhiteSpace(tempDirectory) || !Directory.Exists(tempDirectory))
            {
                return InstallerLogUploadResult.Failure("TEMP_DIRECTORY_MISSING", "The installer log directory does not exist.");
            }

            string currentMainLogName = null;
            // Only the file name is kept, after stripping whitespace and surrounding quotes as
            // ValidateInputs does. Invalid path characters raise ArgumentException, which leaves
            // the name null.
            if (!string.IsNullOrWhiteSpace(currentMainLogPath))
            {
                try { currentMainLogName = Path.GetFileName(currentMainLogPath.Trim().Trim('"')); }
                catch (ArgumentException) { currentMainLogName = null; }
            }

            // Runs against the system temp path with a ten-minute age, outside the try block,
            // before any new work directory is created.
            InstallerLogArchive.DeleteStaleWorkDirectories(
                Path.GetTempPath(), DateTime.UtcNow, TimeSpan.FromMinutes(10));
            InstallerLogSelection selection = InstallerLogInventory.SelectPending(
                ListCandidates(tempDirectory, windowsTempDirectory),
                ReadUploadState(tempDirectory),
                currentMainLogName,
                DateTime.UtcNow);
            // An empty selection returns before a work directory exists, so nothing needs cleaning
            // up.
            if (selection.Entries.Count == 0)
            {
                return InstallerLogUploadResult.Failure("NOTHING_PENDING", "No earlier installer log is waiting to be uploaded.");
            }

            string workDirectory = Path.Combine(Path.GetTempPath(), "darlin-installer-upload-" + Guid.NewGuid().ToString("N"));
            string snapshotDirectory = Path.Combine(workDirectory, "source");
            // The name uses local time at one-second resolution with invariant digits, plus the
            // "_history.zip" suffix, so it cannot equal an archive name derived from a main log
            // ending in ".log".
            string archiveFileName = "darlin™_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_history.zip";
            string archivePath = Path.Combine(workDirectory, archiveFileName);
            using (CancellationTokenSource timeoutSource =
                   CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutSource.CancelAfter(OverallTimeout);
                CancellationToken token = timeoutSource.Token;
                try
                {
                    Directory.CreateDirectory(snapshotDirectory);
                    // When AddEntries yields no entries, the call fails with NOTHING_READABLE
                    // instead of uploading an archive that would hold only the history file.
                    List<InstallerLogEntry> entries = InstallerLogArchive.AddEntries(selection.Entries, snapshotDirectory);
                    if (entries.Count == 0)
                    {
                        return InstallerLogUploadResult.Failure("NOTHING_READABLE", "No earlier installer log could be read for upload.");
                    }
                    long totalBytes = entries.Sum(e => e.Length);
                    // The "startup" label distinguishes this history from the "finish" history
                    // that UploadAsync writes.
                    InstallerLogArchive.WriteHistory(
                        snapshotDirectory,
                        InstallerLogInventory.FormatHistory(
                            "startup",
                            DateTime.UtcNow,
                            new InstallerLogSelection { Entries = entries, Skipped = selection.Skipped }));
                    ZipFile.CreateFromDirectory(
                        snapshotDirectory,
                        archivePath,
                        CompressionLevel.Optimal,
                        includeBaseDirectory: false);
                    ValidateArchive(archivePath);

                    PresignedUploadTarget uploadTarget = await GetPresignedUploadTargetAsync(
                        endpointUri, archiveFileName, token).ConfigureAwait(false);
                    await UploadArchiveAsync(archivePath, uploadTarget.UploadUri, token).ConfigureAwait(false);
                    // Marks the entries as uploaded only after the PUT succeeded, so a failed call
                    // leaves them eligible for SelectPending next time.
                    RecordUploaded(tempDirectory, entries);
                    return InstallerLogUploadResult.Success(
                        archiveFileName, uploadTarget.ServerFileName, entries.Count, totalBytes);
                }
                catch (LogTooLargeException)
                {
                    return InstallerLogUploadResult.Failure("LOG_TOO_LARGE", "The installer log archive exceeds the 50 MB upload limit.");
                }
                catch (OperationCanceledException)
                {
                    return InstallerLogUploadResult.Failure(
                        cancellationToken.IsCancellationRequested ? "CANCELLED" : "TIMEOUT",
                        cancellationToken.IsCancellationRequested
                            ? "Installer log upload was cancelled."
                            : "Installer log upload exceeded the 60 second timeout.");
                }
                catch (PresignedUrlException exception)
                {
                    return InstallerLogUploadResult.Failure(exception.Code, exception.Message);
                }
                catch (HttpRequestException exception)
                {
                    return InstallerLogUploadResult.Failure("NETWORK_ERROR", NetworkErrorMessage(exception));
                }
                catch (IOException)
                {
                    return InstallerLogUploadResult.Failure("FILE_IO_ERROR", "Installer log archive could not be created or read for upload.");
                }
                catch (UnauthorizedAccessException)
                {
                    return InstallerLogUploadResult.Failure("FILE_ACCESS_DENIED", "Installer log could not be accessed for upload.");
                }
                catch (Exception)
                {
                    return InstallerLogUploadResult.Failure("UNEXPECTED_ERROR", "Installer log upload failed unexpectedly.");
                }
                finally
                {
                    // Removes this call's work directory on every exit from the try block.
                    TryDeleteWorkDirectory(workDirectory);
                }
            }
        }

        /// <summary>
        /// The temp directory is always listed under TempOrigin. The second directory is added as
        /// "wintemp" only when it is given and SameDirectory reports it as different, so the same
        /// files are not listed twice.
        /// </summary>
        private static List<InstallerLogCandidate> ListCandidates(
            string tempDirectory,
            string windowsTempDirectory)
        {
            List<InstallerLogCandidate> candidates = new List<InstallerLogCandidate>();
            AddCandidates(candidates, InstallerLogInventory.TempOrigin, tempDirectory);
            if (!string.IsNullOrWhiteSpace(windowsTempDirectory)
                && !InstallerLogInventory.SameDirectory(tempDirectory, windowsTempDirectory))
            {
                AddCandidates(candidates, "wintemp", windowsTempDirectory);
            }

            return candidates;
        }

        /// <summary>
        /// Yields the matches for each pattern lazily, one pattern after another. Errors from
        /// Directory.EnumerateFiles therefore surface while the caller iterates.
        /// </summary>
        private static IEnumerable<string> EnumerateLogFiles(string directory)
        {
            foreach (string pattern in new[] { "*.log", "*_download_speed.jsonl", "*_identity.json" })
                foreach (string path in Directory.EnumerateFiles(directory, pattern))
                    yield return path;
        }

        /// <summary>
        /// Per-file errors skip only that file, while an error from the listing itself (such as a
        /// missing directory) stops that directory but keeps the candidates already added.
        /// Reparse-point files are left out.
        /// </summary>
        private static void AddCandidates(
            List<InstallerLogCandidate> candidates, string origin, string directory)
        {
            try
            {
                foreach (string strayPath in EnumerateLogFiles(directory))
                {
                    try
                    {
                        FileInfo file = new FileInfo(strayPath);
                        if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        candidates.Add(new InstallerLogCandidate
                        {
                            Origin = origin, Name = file.Name,
                            Path = file.FullName, Length = file.Length,
                            LastWriteUtc = file.LastWriteTimeUtc
                        });
                    }
                    catch (Exception exception) when (IsListingException(exception)) { }
                }
            }
            catch (Exception exception) when (IsListingException(exception)) { }
        }

        /// <summary>
        /// A missing, unreadable or inaccessible state file yields an empty dictionary with ordinal
        /// keys. Exceptions of other types, including any from ParseUploadState, propagate.
        /// </summary>
        private static Dictionary<string, long> ReadUploadState(string tempDirectory)
        {
            try { return InstallerLogInventory.ParseUploadState(File.ReadAllText(Path.Combine(tempDirectory, InstallerLogInventory.StateFileName), Encoding.UTF8)); }
            catch (Exception exception) when (IsListingException(exception)) { return new Dictionary<string, long>(StringComparer.Ordinal); }
        }

        /// <summary>
        /// Reads the state fresh under the lock, merges the new entries with MarkUploaded and
        /// rewrites the whole file as UTF-8 without a byte order mark. File-system errors are
        /// ignored, so recording is best effort.
        /// </summary>
        private static void RecordUploaded(string tempDirectory, IEnumerable<InstallerLogEntry> entries)
        {
            lock (UploadStateLock)
            {
                try
                {
                    Dictionary<string, long> state = ReadUploadState(tempDirectory);
                    InstallerLogInventory.MarkUploaded(state, entries);
                    File.WriteAllText(
                        Path.Combine(tempDirectory, InstallerLogInventory.StateFileName),
                        InstallerLogInventory.FormatUploadState(state),
                        new UTF8Encoding(false));
                }
                catch (Exception exception) when (IsListingException(exception)) { }
            }
        }

        /// <summary>
        /// File-system error types treated as recoverable while listing or reading.
        /// ArgumentException also covers ArgumentNullException and malformed paths.
        /// </summary>
        private static bool IsListingException(Exception ex)
        {
            return ex is IOException || ex is UnauthorizedAccessException
                || ex is SecurityException || ex is NotSupportedException
                || ex is ArgumentException;
        }

        /// <summary>
        /// Checks the compressed file on disk after ZipFile has finished writing it.
        /// </summary>
        private static void ValidateArchive(string archivePath)
        {
            FileInfo archive = new FileInfo(archivePath);
            if (archive.Length <= 0)
            {
                throw new IOException("Installer log archive is empty.");
            }

            if (archive.Length > MaxArchiveBytes)
            {
                throw new LogTooLargeException();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: path present, path parseable,
        /// name pattern, existence, not a reparse point, non-empty, at most 50 MiB, and finally an
        /// HTTPS endpoint.
        /// </summary>
        private static InstallerLogUploadResult ValidateInputs(
            string logFilePath,
            string presignedUrlEndpoint,
            out string sourcePath,
            out string sourceFileName,
            out Uri endpointUri)
        {
            sourcePath = null;
            sourceFileName = null;
            endpointUri = null;

            if (string.IsNullOrWhiteSpace(logFilePath))
            {
                return InstallerLogUploadResult.Failure(
                    "LOG_PATH_MISSING",
                    "WixBundleLog is not available.");
            }

            try
            {
                // Whitespace and surrounding double quotes are stripped first. The bare catch
                // turns any exception from GetFullPath into LOG_PATH_INVALID.
                sourcePath = Path.GetFullPath(logFilePath.Trim().Trim('"'));
            }
            catch
            {
                return InstallerLogUploadResult.Failure("LOG_PATH_INVALID", "WixBundleLog path is invalid.");
            }

            // The pattern is tested against the name taken from the full path, so the directory
            // part plays no role in it.
            sourceFileName = Path.GetFileName(sourcePath);
            if (!InstallerLogFileNamePattern.IsMatch(sourceFileName))
            {
                return InstallerLogUploadResult.Failure(
                    "LOG_NAME_REJECTED",
                    "Only the main darlin installer log is allowed for automatic upload.");
            }

            if (!File.Exists(sourcePath))
            {
                return InstallerLogUploadResult.Failure("LOG_NOT_FOUND", "The main installer log does not exist.");
            }

            try
            {
                FileInfo sourceFile = new FileInfo(sourcePath);
                // Rejects a log file that is itself a reparse point, such as a symbolic link.
                if ((sourceFile.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return InstallerLogUploadResult.Failure(
                        "LOG_REPARSE_POINT_REJECTED",
                        "The installer log path resolves to a reparse point.");
                }

                if (sourceFile.Length <= 0)
                {
                    return InstallerLogUploadResult.Failure("LOG_EMPTY", "The main installer log is empty.");
                }

                // The size is checked here on the metadata and again while copying, because the
                // file can grow in between.
                if (sourceFile.Length > MaxLogBytes)
                {
                    return InstallerLogUploadResult.Failure(
                        "LOG_TOO_LARGE",
                        "The installer log exceeds the 50 MB upload limit.");
                }
            }
            catch (UnauthorizedAccessException)
            {
                return InstallerLogUploadResult.Failure("FILE_ACCESS_DENIED", "Installer log metadata could not be read.");
            }
            catch (IOException)
            {
                return InstallerLogUploadResult.Failure("FILE_IO_ERROR", "Installer log metadata could not be read.");
            }

            if (!Uri.TryCreate(presignedUrlEndpoint, UriKind.Absolute, out endpointUri)
                || endpointUri.Scheme != Uri.UriSchemeHttps)
            {
                return InstallerLogUploadResult.Failure(
                    "ENDPOINT_INVALID",
                    "Installer log presigned URL endpoint must be an absolute HTTPS URL.");
            }

            return null;
        }

        /// <summary>
        /// Copies in 81,920-byte chunks and counts the bytes before writing each chunk, so the
        /// snapshot never exceeds MaxLogBytes; a file of exactly 50 MiB passes. The source is
        /// opened with ReadWrite and Delete sharing so the copy can proceed while another handle
        /// has it open. CreateNew would throw IOException if the target existed.
        /// </summary>
        private static async Task CreateSnapshotAsync(string sourcePath, string snapshotPath, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[81920];
            long totalBytes = 0;
            using (FileStream source = new FileStream(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete,
                       buffer.Length,
                       FileOptions.Asynchronous | FileOptions.SequentialScan))
            using (FileStream snapshot = new FileStream(
                       snapshotPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       buffer.Length,
                       FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    totalBytes += bytesRead;
                    if (totalBytes > MaxLogBytes)
                    {
                        throw new LogTooLargeException();
                    }
                    await snapshot.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                }

                // Flushes the buffered data asynchronously before the streams are disposed.
                await snapshot.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds a new request on every attempt, because an HttpRequestMessage cannot be sent
        /// twice. The bearer value is computed once per call, so all retries send the same header.
        /// </summary>
        private static async Task<PresignedUploadTarget> GetPresignedUploadTargetAsync(
            Uri endpointUri,
            string archiveFileName,
            CancellationToken cancellationToken)
        {
            string authorizationToken =
                "installer_" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            using (HttpResponseMessage response = await SendWithRetryAsync(
                       () =>
                       {
                           HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpointUri);
                           request.Headers.Add("Authorization", "Bearer " + authorizationToken);
                           string json = JsonConvert.SerializeObject(new PresignedUrlRequest
                           {
                               filename = archiveFileName,
                               contentType = "application/zip"
                           });
                           request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                           return request;
                       },
                       cancellationToken).ConfigureAwait(false))
            {
                // Non-success statuses left after the retries become codes such as
                // PRESIGN_HTTP_403.
                if (!response.IsSuccessStatusCode)
                {
                    throw new PresignedUrlException(
                        "PRESIGN_HTTP_" + ((int)response.StatusCode),
                        "Presigned URL service returned HTTP " + ((int)response.StatusCode) + ".");
                }

                // The body is read here because the response was requested with
                // ResponseHeadersRead. This read receives no cancellation token.
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                PresignedUrlResponse result;
                try
                {
                    result = JsonConvert.DeserializeObject<PresignedUrlResponse>(responseBody);
                }
                catch (JsonException)
                {
                    throw new PresignedUrlException("PRESIGN_RESPONSE_INVALID", "Presigned URL service returned invalid JSON.");
                }

                Uri uploadUri;
                // A "null" JSON body deserializes to null and is rejected here, as are a relative
                // URL and an http URL.
                if (result == null
                    || !Uri.TryCreate(result.url, UriKind.Absolute, out uploadUri)
                    || uploadUri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new PresignedUrlException(
                        "PRESIGN_URL_INVALID",
                        "Presigned URL service did not return a valid HTTPS upload URL.");
                }

                return new PresignedUploadTarget
                {
                    UploadUri = uploadUri,
                    ServerFileName = SanitizeServerFileName(result.filename)
                };
            }
        }

        /// <summary>
        /// Returns null for a blank name, one longer than 255 characters, one with invalid
        /// characters, or one that differs from its own Path.GetFileName. For example, " a.zip "
        /// becomes "a.zip". A null result only drops the filename clause from the success message.
        /// </summary>
        private static string SanitizeServerFileName(string serverFileName)
        {
            if (string.IsNullOrWhiteSpace(serverFileName))
            {
                return null;
            }

            string trimmed = serverFileName.Trim();
            if (trimmed.Length > 255
                || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || !string.Equals(trimmed, Path.GetFileName(trimmed), StringComparison.Ordinal))
            {
                return null;
            }

            return trimmed;
        }

        /// <summary>
        /// Each attempt opens a fresh FileStream, so a retry resends the archive from its first
        /// byte. The stream belongs to the StreamContent and is released when SendWithRetryAsync
        /// disposes the request.
        /// </summary>
        private static async Task UploadArchiveAsync(
            string archivePath,
            Uri uploadUri,
            CancellationToken cancellationToken)
        {
            using (HttpResponseMessage response = await SendWithRetryAsync(
                       () =>
                       {
                           HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uploadUri);
                           FileStream stream = new FileStream(
                               archivePath,
                               FileMode.Open,
                               FileAccess.Read,
                               FileShare.Read,
                               81920,
                               FileOptions.Asynchronous | FileOptions.SequentialScan);
                           request.Content = new StreamContent(stream);
                           request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                           return request;
                       },
                       cancellationToken).ConfigureAwait(false))
            {
                // Reuses PresignedUrlException so the catch blocks return codes such as
                // UPLOAD_HTTP_403 unchanged.
                if (!response.IsSuccessStatusCode)
                {
                    throw new PresignedUrlException(
                        "UPLOAD_HTTP_" + ((int)response.StatusCode),
                        "Installer log storage returned HTTP " + ((int)response.StatusCode) + ".");
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts. A transient status disposes the response and retries, except
        /// on the last attempt, which returns that response as is. An HttpRequestException is
        /// retried and rethrown on the last attempt. The caller owns and disposes the returned
        /// response.
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithRetryAsync(
            Func<HttpRequestMessage> requestFactory,
            CancellationToken cancellationToken)
        {
            HttpRequestException lastException = null;
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using (HttpRequestMessage request = requestFactory())
                    {
                        HttpResponseMessage response = await Client.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellationToken).ConfigureAwait(false);
                        if (!IsTransient(response.StatusCode) || attempt == MaxAttempts)
                        {
                            return response;
                        }

                        response.Dispose();
                    }
                }
                catch (HttpRequestException exception)
                {
                    lastException = exception;
                    if (attempt == MaxAttempts)
                    {
                        throw;
                    }
                }

                // Waits 1 s after the first attempt and 2 s after the second. Cancelling the token
                // during the wait throws OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(false);
            }

            // The third attempt always returns or throws, so this line only completes the method's
            // return path.
            throw lastException ?? new HttpRequestException("Installer log upload failed.");
        }

        /// <summary>
        /// Treats 408, 429 and every status of 500 or above as worth retrying; for example, 503 is
        /// retried and 404 is not.
        /// </summary>
        private static bool IsTransient(HttpStatusCode statusCode)
        {
            int code = (int)statusCode;
            return statusCode == HttpStatusCode.RequestTimeout || code == 429 || code >= 500;
        }

        /// <summary>
        /// Appends each message down the inner-exception chain, so an exception with one inner
        /// exception produces "...network error: outer: inner".
        /// </summary>
        private static string NetworkErrorMessage(Exception error)
        {
            StringBuilder message = new StringBuilder("Installer log upload failed because of a network error");
            for (Exception current = error; current != null; current = current.InnerException)
                message.Append(": ").Append(current.Message);
            return message.ToString();
        }

        /// <summary>
        /// The client timeout is infinite, so the linked 60-second token is the only time limit.
        /// EnsureTls12 is called before the client is created.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            DarlinCloudClient.EnsureTls12();
            HttpClient client = new HttpClient();
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        /// <summary>
        /// Best effort: any failure, such as a file still being open, is ignored and leaves the
        /// directory in place.
        /// </summary>
        private static void TryDeleteWorkDirectory(string workDirectory)
        {
            try
            {
                if (Directory.Exists(workDirectory))
                {
                    Directory.Delete(workDirectory, recursive: true);
                }
            }
            catch
            {
            }
        }
    }
}
