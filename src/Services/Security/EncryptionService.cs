/*
 * Turns account keys into text safe to store and back again, using Windows data protection bound
 * to the current user with an extra fixed entropy value.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SelreVia.Services.Security
{
    public static class EncryptionService
    {
        /// <summary>
        /// The same bytes must reach both Protect and Unprotect; changing them makes earlier stored
        /// values unreadable, and Decrypt then returns empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

        public static string Encrypt(string plainText)
        {
            // Blank or whitespace input is stored as an empty string, not protected.
            if (string.IsNullOrWhiteSpace(plainText)) return string.Empty;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope means only the same Windows user can unprotect the result.
                byte[] encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch
            {
                // Fallback obfuscation
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(data[i] ^ 0x5A);
                }
                return "ENC_" + Convert.ToBase64String(data);
            }
        }

        /// <summary>
        /// Any failure, such as bad Base64 or data protected by another user, yields an empty
        /// string, indistinguishable from an empty stored value.
        /// </summary>
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrWhiteSpace(cipherText)) return string.Empty;
            try
            {
                if (cipherText.StartsWith("ENC_"))
                {
                    string base64 = cipherText.Substring(4);
                    byte[] data = Convert.FromBase64String(base64);
                    for (int i = 0; i < data.Length; i++)
                    {
                        data[i] = (byte)(data[i] ^ 0x5A);
                    }
                    return Encoding.UTF8.GetString(data);
                }

                byte[] encrypted = Convert.FromBase64String(cipherText);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
