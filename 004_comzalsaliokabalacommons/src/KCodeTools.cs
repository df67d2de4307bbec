using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    /// <summary>DES + Base64 of the values kept in the user's settings, and Base64 decoding.</summary>
    public class KCodeTools
    {
        // One fixed key for every program that reads the settings file.
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("kB7#qL2x");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Zp4!mW9s");

        public static string desbase64Encrypt(string plain)
        {
            if (plain == null || plain.Length == 0) return "";
            using (var des = new DESCryptoServiceProvider())
            using (var encryptor = des.CreateEncryptor(Key, IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>The plain text, "" for "" or for text that is not such a cipher.</summary>
        public static string desbase64Decrypt(string cipher)
        {
            try
            {
                if (cipher == null || cipher.Length == 0) return "";
                using (var des = new DESCryptoServiceProvider())
                using (var decryptor = des.CreateDecryptor(Key, IV))
                {
                    byte[] data = Convert.FromBase64String(cipher);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string DecodeBase64(string b64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
    }
}
