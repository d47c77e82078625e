using QuasaBex.Convertors;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Security;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuasaBex.WorkTasks.SecurityProvider.Droid
{
    public class CryptographyProvider : ICryptographyProvider
    {
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="CryptographyProvider"/> class.
        /// </summary>
        /// <param name="persistenceProvider">The persistence provider.</param>
        public CryptographyProvider(IPersistenceProvider persistenceProvider)
        {
            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Encrypt a given value (including key) with our current database/worktasks key.
        /// </summary>
        /// <param name="dataToBeEncrypted">The data to be encrypted.</param>
        /// <returns>The encrypted value.</returns>
        public string EncryptData(string dataToBeEncrypted)
        {
            if (string.IsNullOrEmpty(dataToBeEncrypted))
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_WorkTasksKey")))
            {
                this.ReadFarmKey();
            }

            return dataToBeEncrypted.EncryptWithAes();
        }

        /// <summary>
        /// Reads the database/worktasks key from the database.
        /// </summary>
        /// <returns>The farm key.</returns>
        public string ReadFarmKey()
        {
            var farmKey = this.persistenceProvider.GetValue("WorkTasks_WorkTasksKey");
            if (!string.IsNullOrEmpty(farmKey))
            {
                farmKey = this.DecryptKey(string.Empty, farmKey);
            }

            CryptoExtensions.FarmKey = farmKey.SecureString();

            return farmKey;
        }

        /// <summary>
        /// Writes the database/worktasks key to the database.
        /// </summary>
        /// <param name="farmKeyValue">The farm key value.</param>
        public void WriteEncryptedFarmKey(string farmKeyValue)
        {
            if (string.IsNullOrEmpty(farmKeyValue))
            {
                CryptoExtensions.FarmKey = new System.Security.SecureString();
            }
            else
            {
                CryptoExtensions.FarmKey = farmKeyValue.SecureString();
            }

            this.persistenceProvider.SetValue("WorkTasks_WorkTasksKey", farmKeyValue);
        }

        /// <summary>
        /// Encrypt a given value using the specific mobile upgrade cipher as required by Worktasks application settings.
        /// </summary>
        /// <param name="dataToBeEncrypted">The data to be encrypted.</param>
        /// <returns>The encryped / secured value.</returns>
        public string EncryptSecuredValue(string dataToBeEncrypted)
        {
            if (string.IsNullOrEmpty(dataToBeEncrypted))
            {
                return string.Empty;
            }

            if (new Version(this.persistenceProvider.GetValue("WorkTasks_ProductVersion")) < new Version("7.2"))
            {
                return dataToBeEncrypted.Encrypt(18u);
            }

            return this.EncryptData(dataToBeEncrypted);
        }

        /// <summary>
        /// Decrypt a given value using the specific mobile upgrade cipher as required by Worktasks application settings.
        /// </summary>
        /// <param name="dataToBeDecrypted">Data that needs to be decrypted.</param>
        /// <returns>The decrypted / unsecured value.</returns>
        public string DecryptSecuredValue(string dataToBeDecrypted)
        {
            if (string.IsNullOrEmpty(dataToBeDecrypted))
            {
                return string.Empty;
            }

            var decryptedData = string.Empty;

            try
            {
                decryptedData = dataToBeDecrypted.Decrypt(18u);
            }
            catch (Exception)
            {
                decryptedData = this.DecryptData(dataToBeDecrypted);
            }

            if (!decryptedData.Contains("@$@"))
            {
                var data = Encoding.UTF32.GetBytes(decryptedData);
                decryptedData = Encoding.UTF32.GetString(data, 0, data.Length);
            }

            return decryptedData;
        }

        /// <summary>
        /// Decrypts a given value (including key) with our current database/worktasks key.
        /// </summary>
        /// <param name="dataToBeDecrypted">The data to be decrypted.</param>
        /// <returns>The decrypted data.</returns>
        public string DecryptData(string dataToBeDecrypted)
        {
            if (string.IsNullOrEmpty(dataToBeDecrypted))
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_WorkTasksKey")))
            {
                this.ReadFarmKey();
            }

            return dataToBeDecrypted.DecryptWithAes();
        }

        /// <summary>
        /// Decrypts a given value. Without using the worktask key.
        /// </summary>
        /// <param name="dataToBeDecrypted">The data to be decrypted.</param>
        /// <returns>The decrypted data.</returns>
        public string Decrypt(string dataToBeDecrypted)
        {
            if (string.IsNullOrEmpty(dataToBeDecrypted))
            {
                return string.Empty;
            }
            return dataToBeDecrypted.DecryptWithAes();
        }

        /// <summary>
        /// Encrypts a given value. Without using the worktask key.
        /// </summary>
        /// <param name="dataToBeEncrypted">The data to be encrypted.</param>
        /// <returns>The encrypted value.</returns>
        public string Encrypt(string dataToBeEncrypted)
        {
            if (string.IsNullOrEmpty(dataToBeEncrypted))
            {
                return string.Empty;
            }

            return dataToBeEncrypted.EncryptWithAes();
        }

        /// <summary>
        /// Decrypts a given data with mobicode.
        /// </summary>
        /// <param name="code">The code to decrypt with.</param>
        /// <param name="data">The data that needs to be decrypted.</param>
        /// <returns>The decrypted value.</returns>
        public string DecryptKey(string code, string data)
        {
            return CryptoExtensions.GetDecryptedData(code, data);
        }

        /// <summary>
        /// Encrypts a given value with mobicode.
        /// </summary>
        /// <param name="code">The code to encrypt with.</param>
        /// <param name="data">The data that needs to be encrypted.</param>
        /// <returns>The encrypted value.</returns>
        public string EncryptKey(string code, string data)
        {
            return CryptoExtensions.GetEncryptedData(code, data);
        }

        /// <summary>
        /// Generates random characters.
        /// </summary>
        /// <returns>A randomly generated string.</returns>
        public string GenerateRandomNumber()
        {
            var randomBytes = new byte[20];
            var randomNumberGenerator = RandomNumberGenerator.Create();
            randomNumberGenerator.GetBytes(randomBytes);

            return Convert.ToBase64String(randomBytes);
        }
    }
}
