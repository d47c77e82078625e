/*
 * Declares string-in, string-out encryption in four paired forms (data, secured value, keyed with
 * a code, and plain), plus reading and writing a farm key and generating a random number returned
 * as a string.
 */
namespace QuasaBex.WorkTasks.Interfaces.Security
{
    public interface ICryptographyProvider
    {
        string EncryptData(string dataToBeEncrypted);

        string EncryptSecuredValue(string dataToBeEncrypted);

        string DecryptSecuredValue(string dataToBeDecrypted);

        string DecryptData(string dataToBeDecrypted);

        /// <summary>
        /// The key methods take the code first and the data second.
        /// </summary>
        string DecryptKey(string code, string data);

        string EncryptKey(string code, string data);

        string Encrypt(string dataToBeEncrypted);

        string Decrypt(string dataToBeDecrypted);

        string ReadFarmKey();

        void WriteEncryptedFarmKey(string farmCode);

        string GenerateRandomNumber();
    }
}
