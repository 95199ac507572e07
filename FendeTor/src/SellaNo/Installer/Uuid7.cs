using System;
using System.Security.Cryptography;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>
    /// Minimal UUIDv7: 48-bit Unix-millisecond timestamp | 10 random bytes,
    /// version nibble 7, variant 10xx. Canonical 8-4-4-4-12 lowercase rendering.
    /// </summary>
    internal static class Uuid7
    {
        // Every call draws fresh random bytes; access to the generator is serialized.
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static string New()
        {
            byte[] random = new byte[10];
            lock (Rng)
            {
                Rng.GetBytes(random);
            }
            return New(DateTime.UtcNow, random);
        }

        /// <summary>Deterministic seam for tests: explicit clock + ten random bytes.</summary>
        internal static string New(DateTime utc, byte[] random10)
        {
            // Fewer than ten bytes would leave the tail of the UUID zeroed; any bytes past the
            // tenth are ignored.
            if (random10 == null || random10.Length < 10)
                throw new ArgumentException("Ten random bytes are required.", "random10");
            // A local-kind value is converted first, so the same instant gives the same prefix. A
            // time before 1970 gives a negative count.
            long ms = (long)(utc.ToUniversalTime() - Epoch).TotalMilliseconds;
            byte[] b = new byte[16];
            // The low 48 bits go out big-endian, so the UUIDs sort as text in time order.
            for (int i = 0; i < 6; i++)
                b[i] = (byte)(ms >> (8 * (5 - i)));
            Array.Copy(random10, 0, b, 6, 10);
            // This overwrites the high nibble of the first random byte, so 74 random bits survive.
            b[6] = (byte)(0x70 | (b[6] & 0x0F));   // version 7
            b[8] = (byte)(0x80 | (b[8] & 0x3F));   // variant 10xx
            var sb = new StringBuilder(36);
            for (int i = 0; i < 16; i++)
            {
                // Dashes go before bytes 4, 6, 8 and 10, giving the 8-4-4-4-12 groups and 36
                // characters.
                if (i == 4 || i == 6 || i == 8 || i == 10) sb.Append('-');
                sb.Append(b[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
