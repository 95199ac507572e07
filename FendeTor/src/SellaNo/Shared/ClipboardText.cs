/*
 * Places a string on the Windows clipboard as UTF-16 text. TrySet keeps trying to open the
 * clipboard, since another process may be holding it. Once it is open, Put copies the text into
 * movable global memory and hands that memory over. CloseClipboard runs whether Put succeeds or
 * not.
 */
using System;
using System.Runtime.InteropServices;

namespace SellaNo.Shared {
    public static class ClipboardText {
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 2;
        private const int Attempts = 10;
        private const int WaitMilliseconds = 50;

        [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll", SetLastError = true)] static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)] static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetClipboardData(uint format, IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalLock(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalUnlock(IntPtr memory);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr GlobalFree(IntPtr memory);

        /// <summary>
        /// Makes up to 10 tries, pausing 50 ms after each failed open, so it waits about half a
        /// second at most before giving up with false. Once the clipboard opens, Put's answer is
        /// returned as is and no further tries are made.
        /// </summary>
        public static bool TrySet(string text, IntPtr owner) {
            for (var attempt = 0; attempt < Attempts; attempt++) {
                if (OpenClipboard(owner)) {
                    try { return Put(text); }
                    finally { CloseClipboard(); }
                }
                System.Threading.Thread.Sleep(WaitMilliseconds);
            }
            return false;
        }

        static bool Put(string text) {
            // Null becomes empty and a NUL terminator is appended; "ab" gives 3 chars, so 6 bytes
            // are allocated below.
            var chars = ((text ?? "") + "\0").ToCharArray();
            var memory = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)(uint)(chars.Length * 2));
            if (memory == IntPtr.Zero) return false;
            var locked = GlobalLock(memory);
            if (locked == IntPtr.Zero) { GlobalFree(memory); return false; }
            Marshal.Copy(chars, 0, locked, chars.Length);
            GlobalUnlock(memory);
            // The clipboard owns the global memory once SetClipboardData succeeds; until then it is ours to free.
            if (EmptyClipboard() && SetClipboardData(CF_UNICODETEXT, memory) != IntPtr.Zero) return true;
            GlobalFree(memory);
            return false;
        }
    }
}
