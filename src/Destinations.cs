/*
 * Describes share targets and encrypts saved credentials with Windows DPAPI, scoped to the current
 * Windows user.
 */
using System;
using System.Drawing;

namespace Valroria
{
    /// <summary>A share target with its display details and protocol.</summary>
    internal class ShareTarget
    {
        public string Id, Name, Badge, Description;
        public string Protocol;
        public Color Brand;
        public bool Upload;
    }

    /// <summary>Saved credentials — protected with Windows DPAPI, never plain text on disk.</summary>
    internal static class Secrets
    {
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("SnapForge.v3");

        /// <summary>
        /// Null or empty input is stored as "". Otherwise the UTF-8 bytes are encrypted together
        /// with the fixed entropy bytes, and the result is stored as "dpapi:" plus Base64.
        /// </summary>
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(cipher);
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            // Values without the prefix are returned unchanged.
            if (!stored.StartsWith("dpapi:")) return stored;
            try
            {
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(stored.Substring(6)), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }
    }
}
