using System;
using System.Security.Cryptography;
using System.Text;

namespace WVDAdmin
{
    /// <summary>
    /// DPAPI for the secrets kept in the registry: only the same Windows user can decrypt them.
    /// </summary>
    public static class DataProtectionApiWrapper
    {
        public static string Encrypt(string plainText)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string cipherText)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipherText), null, DataProtectionScope.CurrentUser));
        }
    }
}
