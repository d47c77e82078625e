/*
 * Stores work items in SQLite through the generic DAO, encrypting them on the way in and
 * decrypting them in PreInitialize. Inserts encrypt clones of the given items and replace every
 * stored row. Updates run each item's prepared statement as it stands, so the caller decides
 * whether its data is encrypted. UpgradeDatabase reads all rows, encrypts each in place and writes
 * it back one row at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    public class WorkItemDao : GenericDao<WorkItemData>
    {
        private ICryptographyProvider cryptographyProvider;
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Both providers are required: a null one throws ArgumentNullException, with the
        /// cryptography provider checked first, so later methods never test them.
        /// </summary>
        public WorkItemDao(IConnectionProvider baseConnectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
            : base(baseConnectionProvider)
        {
            if(cryptographyProvider == null)
            {
                throw new ArgumentNullException(nameof(cryptographyProvider), "ICryptoProvider cannot be null.");
            }

            this.cryptographyProvider = cryptographyProvider;

            if (persistenceProvider == null)
            {
                throw new ArgumentNullException(nameof(persistenceProvider), "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Runs only the item's flag update statement, with no encryption step, so the statement is
        /// used exactly as the item built it.
        /// </summary>
        public async Task UpdateWorkItemFlagAsync(WorkItemData existingEntity, CancellationToken cancellationToken)
        {
            try
            {
                IDatabaseConnection connection = await EnsureConnection();
                await connection.ExecuteNonQueryAsync(existingEntity.UpdateStatementForWorkItemFlag, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override async Task UpdateAsync(WorkItemData existingEntity, CancellationToken cancellationToken)
        {
            try
            {
                IDatabaseConnection connection = await EnsureConnection();
                await connection.ExecuteNonQueryAsync(existingEntity.UpdateStatement, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public override async Task InsertAsync(IEnumerable<WorkItemData> newEntities, CancellationToken cancellationToken)
        {
            try
            {
                // ToList runs every CloneAndEncrypt now, before the delete below, so an encryption
                // error throws while the stored rows are still intact. The caller's items stay
                // unencrypted because only clones are encrypted.
                List<WorkItemData> encryptedWorkItems = newEntities.Select(workItem => workItem.CloneAndEncrypt(this.cryptographyProvider)).ToList();

                // Stored items are replaced as a whole: rows not in newEntities are gone after
                // this call, also when the insert then fails and its error reaches the caller.
                await DeleteAllAsync(cancellationToken);

                await base.InsertAsync(encryptedWorkItems, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task UpgradeDatabase(CancellationToken cancellationToken)
        {
            try
            {
                IList<WorkItemData> workItems = await GetAllAsync(cancellationToken);

                foreach (var existingEntity in workItems)
                {
                    // Each row is encrypted and written back on its own, so a failure or
                    // cancellation partway leaves earlier rows encrypted and the rest unchanged.
                    existingEntity.EncryptData(this.cryptographyProvider);
                    await UpdateAsync(existingEntity, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override WorkItemData PreInitialize(WorkItemData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            // Decryption needs the stored value to equal "TRUE" exactly. With "True", "true", an
            // empty value or null, the instance is returned as read.
            if (!String.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")) && persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") == Boolean.TrueString.ToUpperInvariant())
            {
                instance.DecryptData(this.cryptographyProvider);
            }

            return instance;
        }
    }
}
