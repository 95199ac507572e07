/*
 * Helpers for installer error reporting: spotting a player cancel (which also hides the FAQ
 * button), formatting a status as hex, and waiting a bounded time for an upload.
 */
using System;
using System.Threading.Tasks;

namespace SellaNo.Shared {
    public static class InstallerErrorFeedback {
        public const string FaqUrl = "https://www.help-center.example/faq";
        public const int BlockedUploadWaitMilliseconds = 10000;

        public static bool IsPlayerCancel(int status) {
            // The unsigned view lets negative statuses match the fixed codes.
            var unsigned = unchecked((uint)status);
            return unsigned == 0x80070642u || unsigned == 0x800704c7u || unsigned == 0xC000013Au;
        }

        public static bool ShowFaqButton(int status) {
            return !IsPlayerCancel(status);
        }

        public static string CodeText(int status) {
            return "0x" + status.ToString("X8");
        }

        /// <summary>
        /// Returns false for null or a timeout; a task that faults or is cancelled still counts as
        /// finished.
        /// </summary>
        public static bool WaitBounded(Task upload, int milliseconds) {
            if (upload == null) return false;
            try {
                return upload.Wait(milliseconds);
            } catch (AggregateException) {
                return true;
            }
        }
    }
}
