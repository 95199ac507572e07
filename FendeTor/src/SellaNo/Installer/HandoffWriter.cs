using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>The fields the handoff file carries.</summary>
    internal sealed class HandoffRecord
    {
        public string Lane;
        public string UserId;
        public string LoginType;
        public string SessionToken;
        public string InstallRunId;
        public string PcKey;
        public DateTime CreatedAtUtc;
    }

    /// <summary>
    /// Written is true only on success. Bytes is the ciphertext length, and Reason is set only on
    /// failure.
    /// </summary>
    internal struct HandoffWriteResult
    {
        internal bool Written;
        internal long Bytes;
        internal string Reason;
        internal static HandoffWriteResult Ok(long bytes)
        {
            return new HandoffWriteResult { Written = true, Bytes = bytes };
        }
        internal static HandoffWriteResult Fail(string reason)
        {
            return new HandoffWriteResult { Reason = reason };
        }
    }

    /// <summary>
    /// The registrar-handoff schema v1 file writer. UTF-8-without-BOM compact JSON
    /// under the pinned key order version, lane, user_id, login_type, session,
    /// install_run_id, pc_key, created_at ("session" = {token} only;
    /// "login_type" is "google" | "discord"), DPAPI-protected (HandoffDpapi).
    /// Atomic write: <c>handoff.bin.tmp</c>, flush, then
    /// <c>File.Replace</c> onto the final name (<c>File.Move</c> when the destination
    /// does not exist).
    /// </summary>
    internal static class HandoffWriter
    {
        internal const int Version = 1;

        /// <summary>%LOCALAPPDATA%\Sellano\Registration\handoff.bin</summary>
        internal static string DefaultPath
        {
            get
            {
                // The folder name here differs from the one in the summary above; the code builds
                // the path under Sellano.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sellano", "Registration", "handoff.bin");
            }
        }

        /// <summary>Field-set preconditions; returns the first offending field
        /// or null (valid).</summary>
        internal static string Validate(HandoffRecord r)
        {
            if (r == null) { return "record"; }
            // The handoff accepts only the stage and prod lanes, so a record for the msi lane is
            // refused with "lane". PcKey is never checked and may be empty.
            if (r.Lane != InstallLane.Stage && r.Lane != InstallLane.Prod) { return "lane"; }
            if (string.IsNullOrWhiteSpace(r.UserId)) { return "user_id"; }
            if (r.LoginType != "google" && r.LoginType != "discord") { return "login_type"; }
            if (string.IsNullOrWhiteSpace(r.SessionToken)) { return "session.token"; }
            if (string.IsNullOrWhiteSpace(r.InstallRunId)) { return "install_run_id"; }
            return null;
        }

        /// <summary>The v1 document, compact, in the pinned key order.</summary>
        internal static string ToJson(HandoffRecord r)
        {
            // Only a Local or Unspecified value is converted. An Unspecified time is treated as
            // local by ToUniversalTime and shifted by the machine offset.
            DateTime created = r.CreatedAtUtc.Kind == DateTimeKind.Utc
                ? r.CreatedAtUtc : r.CreatedAtUtc.ToUniversalTime();
            List<KeyValuePair<string, object>> session = new List<KeyValuePair<string, object>>();
            session.Add(new KeyValuePair<string, object>("token", r.SessionToken));
            List<KeyValuePair<string, object>> doc = new List<KeyValuePair<string, object>>();
            doc.Add(new KeyValuePair<string, object>("version", Version));
            doc.Add(new KeyValuePair<string, object>("lane", r.Lane));
            doc.Add(new KeyValuePair<string, object>("user_id", r.UserId));
            doc.Add(new KeyValuePair<string, object>("login_type", r.LoginType));
            doc.Add(new KeyValuePair<string, object>("session", session));
            doc.Add(new KeyValuePair<string, object>("install_run_id", r.InstallRunId));
            // A null pc_key is written as "" so the key is always present in the document.
            doc.Add(new KeyValuePair<string, object>("pc_key", r.PcKey ?? string.Empty));
            doc.Add(new KeyValuePair<string, object>("created_at",
                created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
            return JsonLine.Object(doc);
        }

        /// <summary>Protect and replace the handoff file (atomic rename
        /// onto the final name). The temp file is deleted on any failure.</summary>
        internal static HandoffWriteResult Write(string path, HandoffRecord r)
        {
            string invalid = Validate(r);
            if (invalid != null) { return HandoffWriteResult.Fail("invalid:" + invalid); }
            string tmp = path + ".tmp";
            try
            {
                // No BOM, so the decrypted bytes start directly with "{".
                byte[] plain = new UTF8Encoding(false).GetBytes(ToJson(r));
                byte[] cipher = HandoffDpapi.Protect(plain);
                // The directory is created only after encryption succeeds, so a DPAPI failure
                // leaves no new folder behind.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream fs = new FileStream(tmp, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                {
                    fs.Write(cipher, 0, cipher.Length);
                    // Flush(true) pushes the data to disk before the rename, so the final name
                    // never points at a partly written file.
                    fs.Flush(true);
                }
                // File.Replace throws when the destination is missing, so a first write uses Move
                // instead.
                if (File.Exists(path)) { File.Replace(tmp, path, null); }
                else { File.Move(tmp, path); }
                return HandoffWriteResult.Ok(cipher.Length);
            }
            catch (Exception ex)
            {
                // Cleanup is best effort; a failed delete must not hide the original error.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
                return HandoffWriteResult.Fail("io:" + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
