using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using QuasaBex.Convertors.Crypts;

namespace QuasaBex.Convertors
{
    /// <summary>
    /// String extensions that encrypt with AES: with the farm (database) key, or with a key made
    /// from a code. The output is Base64 of the initialization vector followed by the cipher data.
    /// </summary>
    public static class CryptoExtensions
    {
        #region Properties

        /// <summary>
        /// The farm key that <see cref="EncryptWithAes"/> and <see cref="DecryptWithAes"/> use.
        /// </summary>
        public static SecureString FarmKey { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Encrypts the value with the farm key.
        /// </summary>
        public static string EncryptWithAes(this string value)
        {
            return Encrypt(value, ReadSecureString(FarmKey));
        }

        /// <summary>
        /// Decrypts a value encrypted with the farm key.
        /// </summary>
        public static string DecryptWithAes(this string value)
        {
            return Decrypt(value, ReadSecureString(FarmKey));
        }

        /// <summary>
        /// Encrypts the data with the key made from the code.
        /// </summary>
        public static string GetEncryptedData(string code, string data)
        {
            return Encrypt(data, code);
        }

        /// <summary>
        /// Decrypts data encrypted with the key made from the code.
        /// </summary>
        public static string GetDecryptedData(string code, string data)
        {
            return Decrypt(data, code);
        }

        /// <summary>
        /// Encrypts the value with the key made from a numeric code.
        /// </summary>
        public static string Encrypt(this string value, uint code)
        {
            return Encrypt(value, code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decrypts a value encrypted with the key made from a numeric code; throws when the value
        /// was not encrypted so.
        /// </summary>
        public static string Decrypt(this string value, uint code)
        {
            return Decrypt(value, code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Copies a string into a read-only secure string; null gives an empty one.
        /// </summary>
        public static SecureString SecureString(this string value)
        {
            var secureString = new SecureString();
            foreach (var character in value ?? string.Empty)
            {
                secureString.AppendChar(character);
            }

            secureString.MakeReadOnly();
            return secureString;
        }

        private static string Encrypt(string data, string keySource)
        {
            using (var handler = new AesAlgorithmHandler())
            {
                var salt = RandomNumberGenerator.GetBytes((int)handler.InitializationVectorSize);
                var cipherData = handler.Encrypt(data ?? string.Empty, CreateKey(keySource, handler.KeySize), salt);
                return Convert.ToBase64String(salt.Concat(cipherData).ToArray());
            }
        }

        private static string Decrypt(string data, string keySource)
        {
            using (var handler = new AesAlgorithmHandler())
            {
                var bytes = Convert.FromBase64String(data);
                var size = (int)handler.InitializationVectorSize;
                if (bytes.Length <= size)
                {
                    throw new CryptographicException("The data is not encrypted.");
                }

                var plain = handler.Decrypt(bytes.Skip(size).ToArray(), CreateKey(keySource, handler.KeySize), bytes.Take(size).ToArray());
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static byte[] CreateKey(string keySource, uint keySize)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(keySource ?? string.Empty)).Take((int)keySize).ToArray();
        }

        private static string ReadSecureString(SecureString secureString)
        {
            if (secureString == null || secureString.Length == 0)
            {
                return string.Empty;
            }

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        #endregion
    }
}
