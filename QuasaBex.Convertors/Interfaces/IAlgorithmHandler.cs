namespace QuasaBex.Convertors.Interfaces
{
    /// <summary>
    /// A symmetric algorithm that encrypts and decrypts with a key and an initialization vector
    /// (the "salt"); sizes are in bytes.
    /// </summary>
    public interface IAlgorithmHandler
    {
    }
}
