using System.Security.Cryptography;

namespace QuasaBex.Convertors.Interfaces
{
    /// <summary>
    /// A symmetric algorithm that encrypts and decrypts with a key and an initialization vector
    /// (the "salt"); sizes are in bytes.
    /// </summary>
    public interface IAlgorithmHandler
    {
        uint KeySize { get; }

        uint InitializationVectorSize { get; }

        SymmetricAlgorithm Algorithm { get; }

        byte[] Decrypt(byte[] cipherData, string key, byte[] salt);

        byte[] Decrypt(byte[] cipherData, byte[] key, byte[] salt);

        byte[] Encrypt(string data, string key, byte[] salt);

        byte[] Encrypt(string data, byte[] key, byte[] salt);
    }
}
