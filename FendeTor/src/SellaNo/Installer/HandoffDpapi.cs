/*
 * Encrypts and decrypts byte arrays with Windows DPAPI in the current user's scope, always mixing
 * in entropy bytes so only a caller supplying the same bytes can decrypt. Protect and both
 * TryUnprotect overloads funnel into Run, which copies the managed arrays into unmanaged blobs,
 * calls crypt32 with the no-UI flag, copies the result back and frees each buffer. Protect turns a
 * failure into an exception, while TryUnprotect reports it as false; the three-argument overload
 * lets a caller supply different entropy.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>
    /// Registrar-handoff DPAPI (user scope): CryptProtectData /
    /// CryptUnprotectData with an entropy blob and no UI prompt.
    /// </summary>
    internal static class HandoffDpapi
    {
        /// <summary>
        /// These characters are the entropy itself, so changing them makes every blob protected
        /// with the old text fail to unprotect.
        /// </summary>
        internal const string EntropyString = "Sellano/darlin/registrar-handoff/v1";

        /// <summary>
        /// The UTF-8 bytes of EntropyString; data protected with one entropy only unprotects with
        /// the same bytes.
        /// </summary>
        internal static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes(EntropyString);

        /// <summary>
        /// Run rejects a null or empty array, so such input also ends in the exception below.
        /// </summary>
        internal static byte[] Protect(byte[] plain)
        {
            byte[] cipher;
            if (!Run(plain, Entropy, true, out cipher))
            {
                throw new InvalidOperationException("CryptProtectData failed (error "
                    + Marshal.GetLastWin32Error() + ")");
            }
            return cipher;
        }

        internal static bool TryUnprotect(byte[] cipher, out byte[] plain)
        {
            return TryUnprotect(cipher, Entropy, out plain);
        }

        internal static bool TryUnprotect(byte[] cipher, byte[] entropy, out byte[] plain)
        {
            return Run(cipher, entropy, false, out plain);
        }

        /// <summary>
        /// With this flag DPAPI fails the call instead of showing a prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        /// <summary>
        /// Mirrors the native DATA_BLOB layout, a length followed by a pointer, in declaration
        /// order so it marshals by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string szDataDescr, ref DataBlob pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// output stays null on every path that returns false.
        /// </summary>
        private static bool Run(byte[] input, byte[] entropy, bool protect, out byte[] output)
        {
            output = null;
            if (input == null || input.Length == 0) { return false; }
            DataBlob inBlob = new DataBlob();
            DataBlob entBlob = new DataBlob();
            DataBlob outBlob = new DataBlob();
            try
            {
                inBlob.cbData = input.Length;
                // Both input buffers come from AllocHGlobal and are released in the finally block,
                // whether or not the native call succeeds.
                inBlob.pbData = Marshal.AllocHGlobal(input.Length);
                Marshal.Copy(input, 0, inBlob.pbData, input.Length);
                entBlob.cbData = entropy.Length;
                entBlob.pbData = Marshal.AllocHGlobal(entropy.Length);
                Marshal.Copy(entropy, 0, entBlob.pbData, entropy.Length);

                bool ok = protect
                    ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero,
                        CryptProtectUiForbidden, ref outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero,
                        IntPtr.Zero, CryptProtectUiForbidden, ref outBlob);
                if (!ok) { return false; }
                output = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
                return true;
            }
            finally
            {
                if (inBlob.pbData != IntPtr.Zero) { Marshal.FreeHGlobal(inBlob.pbData); }
                if (entBlob.pbData != IntPtr.Zero) { Marshal.FreeHGlobal(entBlob.pbData); }
                // DPAPI allocates the output buffer itself, so it is released with LocalFree, and
                // only after its bytes have been copied into output.
                if (outBlob.pbData != IntPtr.Zero) { LocalFree(outBlob.pbData); }
            }
        }
    }
}
