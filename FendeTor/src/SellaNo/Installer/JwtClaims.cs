/*
 * Reads the sub claim from a JWT payload: Subject splits the token on dots, base64url-decodes the
 * middle segment and reads sub through JsonRead. The header and signature segments are not
 * examined.
 */
using System;
using System.Text;

namespace SellaNo.Installer
{
    /// <summary>
    /// JWT payload `sub` claim -> user_id.
    /// </summary>
    internal static class JwtClaims
    {
        internal static string Subject(string jwt)
        {
            if (string.IsNullOrEmpty(jwt)) { return null; }
            string[] parts = jwt.Split('.');
            // Exactly three dot-separated segments are required.
            if (parts.Length != 3) { return null; }
            byte[] decoded = DecodeBase64Url(parts[1]);
            if (decoded == null) { return null; }
            string sub = JsonRead.TopLevelValue(Encoding.UTF8.GetString(decoded), "sub");
            // A missing or blank sub gives null.
            return string.IsNullOrWhiteSpace(sub) ? null : sub;
        }

        // Base64url (RFC 7515): URL-safe alphabet, padding optional.
        internal static byte[] DecodeBase64Url(string text)
        {
            if (string.IsNullOrEmpty(text)) { return null; }
            string s = text.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: for example, "eyJ" has three characters and
            // becomes "eyJ=".
            switch (s.Length % 4)
            {
                case 0: break;
                case 2: s += "=="; break;
                case 3: s += "="; break;
                default: return null; // 1 leftover char can never decode
            }
            // Characters outside the base64 alphabet give null instead of throwing.
            try { return Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }
    }
}
