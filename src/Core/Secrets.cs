/*
 * Encrypts and decrypts strings with Windows DPAPI for the current user, going through UTF-8 and
 * Base64; both methods return an empty string on empty input or any failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MxScout.Core {
    /// <summary>DPAPI (current-user) protection for stored headers / tokens.</summary>
    public static class Secrets {
        /// <summary>
        /// Protect and Unprotect must pass the same entropy, or decryption throws and yields "".
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Belvelor.MxScout.v1");
        public static string Protect(string plain) {
            if (String.IsNullOrEmpty(plain)) return "";
            try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
        public static string Unprotect(string protectedText) {
            if (String.IsNullOrEmpty(protectedText)) return "";
            // Text protected by another Windows user, or with other entropy, throws here and
            // returns "".
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }
    }
}
