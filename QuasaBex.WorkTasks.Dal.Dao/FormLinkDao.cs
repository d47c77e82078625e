namespace QuasaBex.WorkTasks.Dal.Dao
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Interfaces.DataObjects;
    using Interfaces.Security;
    using Interfaces.Configuration;
    using Interfaces.SQLite;

    /// <summary>
    /// Data access for form links. Rows are encrypted on insert and decrypted on load only when the
    /// stored-encryption setting is on.
    /// </summary>
    public class FormLinkDao : GenericDao<FormLinkData>
    {
        private ICryptographyProvider cryptographyProvider;
        private IPersistenceProvider persistenceProvider;

        public FormLinkDao(IConnectionProvider baseConnectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
            : base(baseConnectionProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptoProvider cannot be null.");
            }
            this.cryptographyProvider = cryptographyProvider;

            if (persistenceProvider == null)
            {
                throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
            }
            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Inserts the specified object into the database asynchronously
        /// </summary>
        /// <param name="newEntities">list of new formLinkData to insert</param>
        /// <param name="cancellationToken">A token that allows processing willed to be cancelled.</param>
        /// <returns>A task that represents the insert operation.</returns>
        public override async Task InsertAsync(IEnumerable<FormLinkData> newEntities, CancellationToken cancellationToken)
        {
            // Errors, including a null list and cancellation, reach the caller; the base insert
            // rolls back the rows it stored.
            try
            {
                // ToList encrypts the whole batch before any insert starts, so an encryption
                // failure stores nothing from this batch.
                var encryptedForms = (from formLinkData in newEntities select formLinkData.CloneAndEncrypt(this.cryptographyProvider)).ToList();
                await base.InsertAsync(encryptedForms, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Used to upgrade the database
        /// </summary>
        /// <param name="cancellationToken">A token that allows processing willed to be cancelled.</param>
        /// <returns>A <see cref="Task"/> that represents the upgrade operation.</returns>
        public async Task UpgradeDatabase(CancellationToken cancellationToken)
        {
            try
            {
                var formLinkDataList = await this.GetAllAsync(cancellationToken);
                foreach (var formLinkData in formLinkDataList)
                {
                    // Each row is encrypted in place and written back one at a time. An exception
                    // ends the loop and reaches the caller; rows already rewritten stay encrypted.
                    formLinkData.EncryptData(this.cryptographyProvider);
                    await this.UpdateAsync(formLinkData, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override FormLinkData PreInitialize(FormLinkData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Decrypts only when the setting is exactly "TRUE". A missing or empty value, or
            // another casing such as "True", leaves the row as stored.
            if (!(string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")) || this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") != bool.TrueString.ToUpperInvariant()))
            {
                instance.DecryptData(this.cryptographyProvider);
            }

            return instance;
        }
    }
}
