using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Dal.Dao
{
    /// <summary>
    /// Provides Dao operations using the bpm local FormGrid database.
    /// </summary>
    /// <seealso cref="FormGridData"/>
    public class FormGridDao : GenericDao<FormGridData>
    {
        private ICryptographyProvider cryptographyProvider;
        private IPersistenceProvider persistenceProvider;

        public FormGridDao(IConnectionProvider baseConnectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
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
        /// Updates the specified formGridData asynchronously in the database.
        /// </summary>
        /// <param name="existingEntity">the formGridData to update</param>
        /// <param name="cancellationToken">A token that allows processing willed to be cancelled.</param>
        /// <returns>A task that represents the update operation.</returns>
        public override async Task UpdateAsync(FormGridData existingEntity, CancellationToken cancellationToken)
        {
            // Runs the entity's own UpdateStatement on the connection, not the base update. Any
            // error, including a null entity or cancellation, reaches the caller.
            try
            {
                var connection = await this.EnsureConnection();
                var parameters = new[] { this.CreateParameter("Data", DbType.String, existingEntity.Data), this.CreateParameter("Hash", DbType.String, existingEntity.Hash), this.CreateParameter("Id", DbType.String, existingEntity.Id.ToString("B")) };
                await connection.ExecuteNonQueryAsync(existingEntity.UpdateStatement, parameters, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Inserts the specified object into the database asynchronously
        /// </summary>
        /// <param name="newEntities">list of new formGridData to insert</param>
        /// <param name="cancellationToken">A token that allows processing willed to be cancelled.</param>
        /// <returns>A task that represents the insert operation.</returns>
        public override async Task InsertAsync(IEnumerable<FormGridData> newEntities, CancellationToken cancellationToken)
        {
            // Errors, including a null list and cancellation, reach the caller; the base insert
            // rolls back the rows it stored.
            try
            {
                // ToList encrypts the whole batch before any insert starts, so an encryption
                // failure stores nothing from this batch.
                var encryptedForms = (from formGridData in newEntities select formGridData.CloneAndEncrypt(this.cryptographyProvider)).ToList();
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
                var formGridList = await this.GetAllAsync(cancellationToken);
                foreach (var formGridData in formGridList)
                {
                    formGridData.EncryptData(this.cryptographyProvider);
                    // A failure while loading, encrypting or saving stops the remaining rows,
                    // and the error reaches the caller.
                    await this.UpdateAsync(formGridData, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override FormGridData PreInitialize(FormGridData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Decrypts only when the setting is exactly "TRUE", the uppercased bool.TrueString. A
            // missing or empty value, or another casing such as "True", leaves the row as stored.
            if (!(string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")) || this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") != bool.TrueString.ToUpperInvariant()))
            {
                instance.DecryptData(this.cryptographyProvider);
            }

            return instance;
        }
    }
}
