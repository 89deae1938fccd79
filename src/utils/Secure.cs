using System;
using System.Security.Cryptography;
using System.Text;

namespace MelviLin.utils
{
    /// <summary>
    /// Encrypts the secrets kept in the config as Base64 text. The scope is the machine, because
    /// the installer encrypts as one account and the service (LocalSystem) decrypts as another.
    /// </summary>
    public static class Secure
    {
        public static string EncryptString(string input)
        {
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(input), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// A missing value throws ArgumentNullException, which the worker reports as missing
        /// configuration.
        /// </summary>
        public static string DecryptString(string encryptedData)
        {
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decrypted);
        }
    }
}
