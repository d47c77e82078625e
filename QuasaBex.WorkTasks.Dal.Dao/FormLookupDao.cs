/*
 * Stores form lookup rows through the generic DAO and adds encryption around it. InsertAsync
 * passes the results of CloneAndEncrypt to the base insert. PreInitialize decrypts a loaded
 * instance only when the persisted flag marks the SQLite data as encrypted. UpgradeDatabase loads
 * every row, encrypts each one and writes it back through UpdateAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    public class FormLookupDao : GenericDao<FormLookupData>
    {
        private readonly ICryptographyProvider cryptographyProvider;
        private readonly IPersistenceProvider persistenceProvider;

        /// <summary>
        /// The base constructor runs before these checks, so it receives the connection provider
        /// even when a later argument is null.
        /// </summary>
        public FormLookupDao(IConnectionProvider baseConnectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
            : base(baseConnectionProvider)
        {
            if(cryptographyProvider == null)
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
        /// Runs the entity's own UpdateStatement; any failure, including a null entity, reaches
        /// the caller.
        /// </summary>
        public override async Task UpdateAsync(FormLookupData existingEntity, CancellationToken cancellationToken)
        {
            try
            {
                IDatabaseConnection sqLiteConnection = await EnsureConnection();

                // No encryption happens here. UpgradeDatabase encrypts the entity before it calls
                // this method.
                await sqLiteConnection.ExecuteNonQueryAsync(existingEntity.UpdateStatement, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override async Task InsertAsync(IEnumerable<FormLookupData> newEntities, CancellationToken cancellationToken)
        {
            try
            {
                // ToList runs every CloneAndEncrypt call before the base insert starts, so if any
                // item fails to encrypt, nothing is inserted.
                List<FormLookupData> encryptedFormLookupData = newEntities.Select(
                        formLookupData => formLookupData.CloneAndEncrypt(cryptographyProvider)).ToList();
                await base.InsertAsync(encryptedFormLookupData, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override FormLookupData PreInitialize(FormLookupData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // The stored flag must equal "TRUE" exactly, since Boolean.TrueString is "True" and is
            // upper-cased here. A stored "True" or "true" does not match, and the instance is
            // returned undecrypted.
            if (!String.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted"))
                && persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") == Boolean.TrueString.ToUpperInvariant())
            {
                // DecryptData works on the instance itself, and that same instance is returned.
                instance.DecryptData(cryptographyProvider);
            }

			return instance;
        }

        public async Task UpgradeDatabase(CancellationToken cancellationToken)
        {
            try
            {
                // The rows come back through GetAllAsync and are then encrypted. Running this
                // while the flag already says "TRUE" gives EncryptData rows that PreInitialize has
                // decrypted.
                IList<FormLookupData> existingFormLookupData = await GetAllAsync(cancellationToken);
                //encrypt data
                foreach (FormLookupData formLookupData in existingFormLookupData)
                {
                    formLookupData.EncryptData(cryptographyProvider);
                    // A row that fails to save stops the remaining rows, and the error reaches
                    // the caller.
                    await UpdateAsync(formLookupData, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
