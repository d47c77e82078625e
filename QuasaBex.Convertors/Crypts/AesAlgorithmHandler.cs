/*
 * Wraps a single AES provider to encrypt UTF-8 strings into byte arrays and decrypt byte arrays
 * back into bytes, using a caller-supplied key (raw or Base64 text) and the salt argument as the
 * IV. Each call sets the shared provider's key size and then builds a fresh transform from it.
 * Disposing the handler releases the provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using QuasaBex.Convertors.Interfaces;

namespace QuasaBex.Convertors.Crypts
{
    public class AesAlgorithmHandler : IAlgorithmHandler, IDisposable
    {
        public AesAlgorithmHandler()
        {
            // Both sizes count bytes: 16 gives a 128-bit key and a 16-byte IV, the AES block size.
            KeySize = InitializationVectorSize = 16;
            Algorithm = new AesCryptoServiceProvider();
        }

        /// <summary>
        /// The finalizer passes false, so the provider is released only through an explicit
        /// Dispose() call.
        /// </summary>
        ~AesAlgorithmHandler()
        {
            Dispose(false);
        }

        public uint KeySize { get; private set; }
        public uint InitializationVectorSize { get; private set; }
        public SymmetricAlgorithm Algorithm { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The key is Base64 text decoded to bytes, and salt serves as the IV, so it must match the
        /// one used at encryption.
        /// </summary>
        public byte[] Decrypt(byte[] cipherData, string key, byte[] salt)
        {
            // Converts bytes to bits, so 16 becomes 128.
            Algorithm.KeySize = (int)KeySize * 8;
            ICryptoTransform decryptor = Algorithm.CreateDecryptor(Convert.FromBase64String(key), salt);

            using (MemoryStream memoryStream = new MemoryStream(cipherData))
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                List<byte> result = new List<byte>();
                int count = 0;

                // Reads in chunks until Read returns 0 at the end of the stream. Take(count) keeps
                // only the bytes actually filled, so 1500 plain bytes read as 1024 and then 476
                // yield exactly 1500.
                do
                {
                    byte[] buffer = new byte[1024];

                    count = cryptoStream.Read(buffer, 0, 1024);
                    result.AddRange(buffer.Take(count));
                }
                while (count != 0);

                return result.ToArray();
            }
        }

        /// <summary>
        /// This overload takes the key as raw bytes; otherwise it matches the Base64 overload
        /// above.
        /// </summary>
        public byte[] Decrypt(byte[] cipherData, byte[] key, byte[] salt)
        {
            Algorithm.KeySize = (int)KeySize * 8;
            ICryptoTransform decryptor = Algorithm.CreateDecryptor(key, salt);

            using (MemoryStream memoryStream = new MemoryStream(cipherData))
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                List<byte> result = new List<byte>();
                int count = 0;

                do
                {
                    byte[] buffer = new byte[1024];

                    count = cryptoStream.Read(buffer, 0, 1024);
                    result.AddRange(buffer.Take(count));
                }
                while (count != 0);

                return result.ToArray();
            }
        }

        /// <summary>
        /// The string is encoded as UTF-8 before encryption, so decrypting yields those UTF-8 bytes
        /// rather than a string.
        /// </summary>
        public byte[] Encrypt(string data, string key, byte[] salt)
        {
            Algorithm.KeySize = (int)KeySize * 8;
            ICryptoTransform encryptor = Algorithm.CreateEncryptor(Convert.FromBase64String(key), salt);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                byte[] plainData = Encoding.UTF8.GetBytes(data);

                cryptoStream.Write(plainData, 0, plainData.Length);
                // Writes the final padded block. Without this call the last partial block would be
                // missing from memoryStream.
                cryptoStream.FlushFinalBlock();

                return memoryStream.ToArray();
            }
        }

        public byte[] Encrypt(string data, byte[] key, byte[] salt)
        {
            Algorithm.KeySize = (int)KeySize * 8;
            ICryptoTransform encryptor = Algorithm.CreateEncryptor(key, salt);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                byte[] plainData = Encoding.UTF8.GetBytes(data);

                cryptoStream.Write(plainData, 0, plainData.Length);
                cryptoStream.FlushFinalBlock();

                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// With disposing false nothing is released, so the finalizer path does no work.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Algorithm.Dispose();
            }
        }
    }
}
