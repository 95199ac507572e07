/*
 * Holds the installer's current identity as mutable string fields and renders them either as one
 * log line or as an ordered JSON document built with JsonLine. WriteTo saves that document by
 * writing a temp file beside the target and renaming it into place. LoginStatus is computed from
 * UserId on each read, so the log line and the document always agree with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>
    /// Live identity holder: install run id, user, PC key, lane, login type,
    /// last page, phase and apply result, logged as one line and written as a
    /// JSON document.
    /// </summary>
    internal sealed class InstallIdentity
    {
        // Holder defaults: before any page records a user, login_status is
        // "not_registered".
        internal string InstallRunId = "";
        /// <summary>
        /// UserId must stay non-null: LoginStatus reads its Length.
        /// </summary>
        internal string UserId = "";
        internal string PcKey = "";
        internal string Lane = "";
        internal string LoginType = "";
        internal string LastPage = "";
        internal string Phase = "";
        /// <summary>
        /// Apply starts as "none" rather than empty.
        /// </summary>
        internal string Apply = "none";
        internal string BundleVersion = "";

        internal string LoginStatus
        {
            // For example, a UserId of "u1" gives "registered", and the empty default gives
            // "not_registered".
            get { return UserId.Length > 0 ? "registered" : "not_registered"; }
        }

        /// <summary>One log line per update.</summary>
        internal string LogLine()
        {
            // Values are appended as they are, without quoting or escaping.
            return "[Identity]"
                + " install_run_id=" + InstallRunId
                + " user_id=" + UserId
                + " pc_key=" + PcKey
                + " page=" + LastPage
                + " phase=" + Phase
                + " apply=" + Apply
                + " login=" + LoginStatus;
        }

        /// <summary>
        /// ToUniversalTime shifts a Local or Unspecified time to UTC and leaves a Utc time
        /// unchanged, so the stamp always carries a Z suffix.
        /// </summary>
        internal string ToJson(DateTime nowUtc)
        {
            return JsonLine.Object(new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("install_run_id", InstallRunId),
                new KeyValuePair<string, object>("user_id", UserId),
                new KeyValuePair<string, object>("pc_key", PcKey),
                new KeyValuePair<string, object>("lane", Lane),
                new KeyValuePair<string, object>("login_type", LoginType),
                new KeyValuePair<string, object>("login_status", LoginStatus),
                new KeyValuePair<string, object>("last_page", LastPage),
                new KeyValuePair<string, object>("phase", Phase),
                new KeyValuePair<string, object>("apply_result", Apply),
                new KeyValuePair<string, object>("bundle_version", BundleVersion),
                new KeyValuePair<string, object>("updated_at",
                    nowUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture))
            });
        }

        /// <summary>Atomic write (temp + rename). Returns null on success, else
        /// the failure text.</summary>
        internal string WriteTo(string path, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(path)) { return "no path"; }
            // The temp file sits in the same directory as the target, so the replace or move is a
            // rename within one folder.
            string tmp = path + ".tmp";
            try
            {
                // UTF8Encoding(false) writes the text without a byte-order mark.
                File.WriteAllText(tmp, ToJson(nowUtc), new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first write falls back to
                // Move; the null argument means no backup copy is kept.
                if (File.Exists(path)) { File.Replace(tmp, path, null); }
                else { File.Move(tmp, path); }
                return null;
            }
            catch (Exception ex)
            {
                // Cleanup is best-effort, and its own failure is swallowed so the original
                // exception's text is what gets returned.
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
                return ex.GetType().Name + ": " + ex.Message;
            }
        }
    }
}
