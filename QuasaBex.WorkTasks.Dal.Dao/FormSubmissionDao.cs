namespace QuasaBex.WorkTasks.Dal.Dao
{
    using QuasaBex.WorkTasks.Interfaces;
    using QuasaBex.WorkTasks.Interfaces.Configuration;
    using QuasaBex.WorkTasks.Interfaces.DataObjects;
    using QuasaBex.WorkTasks.Interfaces.Security;
    using QuasaBex.WorkTasks.Interfaces.SQLite;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Form submission DAO
    /// </summary>
    public class FormSubmissionDao : GenericDao<FormSubmissionData>
    {
        /// <summary>
        /// Instance of <see cref="ICryptographyProvider"/>
        /// </summary>
        private ICryptographyProvider cryptographyProvider;

        /// <summary>
        /// Instance of <see cref="IPersistenceProvider"/>
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormSubmissionDao"/> class.
        /// </summary>
        /// <param name="baseConnectionProvider">Instance of  IConnectionProvider</param>
        /// <param name="cryptographyProvider">Instance of ICryptographyProvider</param>
        /// <param name="persistenceProvider">Instance of IPersistenceProvider</param>
        public FormSubmissionDao(IConnectionProvider baseConnectionProvider, ICryptographyProvider cryptographyProvider, IPersistenceProvider persistenceProvider)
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
        /// Updates existing Form Submission Data
        /// </summary>
        /// <param name="existingEntity">Instance of style <see cref="FormSubmissionData"/></param>
        /// <param name="cancellationToken">Async cancelation token</param>
        /// <returns>A task</returns>
        public override async Task UpdateAsync(FormSubmissionData existingEntity, CancellationToken cancellationToken)
        {
            try
            {
                var connection = await this.EnsureConnection();

                // The statement is taken from the entity itself. Errors reach the caller.
                await connection.ExecuteNonQueryAsync(existingEntity.UpdateStatement, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets all form submission data for a specified submission status
        /// </summary>
        /// <param name="submissionStatus">Submission status</param>
        /// <param name="cancellationToken">Async cancelation token</param>
        /// <returns>List of <see cref="FormSubmissionData"/></returns>
        public async Task<IList<FormSubmissionData>> GetAllAsyncWithSubmissionStatus(SubmissionStatus submissionStatus, CancellationToken cancellationToken)
        {
            // The list starts empty. A query the database refuses gives an empty list (the
            // connection logs it); other failures, including cancellation, reach the caller.
            var result = new List<FormSubmissionData>();

            try
            {
                var connection = await this.EnsureConnection();
                // The status is written into the query as its integer value, so the enum values
                // must match those stored in the IsSubmitted column.
                var sqlQuery = string.Format("SELECT * FROM {0} WHERE IsSubmitted = {1}", this.TableName, (int)submissionStatus);

                result = await connection.ExecuteResultSetAsync<FormSubmissionData>(sqlQuery, cancellationToken);

                foreach (var item in result)
                {
                    // Cancellation is checked around each decrypt and reaches the caller, so a
                    // partly decrypted list is never returned.
                    cancellationToken.ThrowIfCancellationRequested();
                    this.PreInitialize(item);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Gets all form submissions for outbox filtering
        /// </summary>
        /// <param name="cancellationToken">Async cancelation token</param>
        /// <returns>List of <see cref="FormSubmissionData"/></returns>
        public async Task<IList<FormSubmissionData>> GetAllAsyncForOutbox(CancellationToken cancellationToken)
        {
            var result = new List<FormSubmissionData>();

            try
            {
                var connection = await this.EnsureConnection();

                // Only these five columns are read, so the other properties of each item keep
                // their default values. The status is fixed at 0 here rather than taken from a
                // parameter.
                var sqlQuery = string.Format("SELECT Id, Title, UpdatedDateTime, ItemInConflict, ErrorMessage FROM {0} WHERE IsSubmitted = 0", this.TableName);

                result = await connection.ExecuteResultSetAsync<FormSubmissionData>(sqlQuery, cancellationToken);

                foreach (var item in result)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    this.PreInitialize(item);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Encrypts all data in the Form Submissions table in SQLite
        /// </summary>
        /// <param name="cancellationToken">Async cancelation token</param>
        /// <returns>A task</returns>
        public async Task UpgradeDatabase(CancellationToken cancellationToken)
        {
            try
            {
                var result = await this.GetAllAsync(cancellationToken);

                foreach (var item in result)
                {
                    // Encryption has to come before the update, because UpdateAsync writes
                    // whatever the item's UpdateStatement holds at that moment.
                    item.EncryptData(this.cryptographyProvider);
                    // A row that fails to save stops the loop, and the error reaches the caller.
                    await this.UpdateAsync(item, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Method to initialize a specific instance
        /// </summary>
        /// <param name="instance">The instance</param>
        /// <returns>An instance of FormSubmissionData</returns>
        protected override FormSubmissionData PreInitialize(FormSubmissionData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // The flag must equal bool.TrueString upper-cased, i.e. "TRUE"; a stored "True" or
            // "true" does not match and leaves the item as read. When the flag is missing or
            // empty, no decryption happens.
            if (!string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")) &&
                    this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted") == bool.TrueString.ToUpperInvariant())
            {
                instance.DecryptData(this.cryptographyProvider);
            }

            return instance;
        }
    }
}
