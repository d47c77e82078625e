namespace QuasaBex.WorkTasks.Dal.Dao
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Interfaces.Configuration;
    using Interfaces.DataObjects;
    using Interfaces.Security;
    using Interfaces.SQLite;

    /// <summary>
    /// This represents the repository for Form entity.
    /// </summary>
    public class FormDao : GenericDao<FillFormData>
    {
        private ICryptographyProvider cryptographyProvider;

        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="FormDao"/> class.
        /// </summary>
        public FormDao(
            IConnectionProvider baseConnectionProvider,
            ICryptographyProvider cryptographyProvider,
            IPersistenceProvider persistenceProvider)
            : base(baseConnectionProvider)
        {
            // Both providers are required, since saving always encrypts and loading may decrypt.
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
        ///  Get all Forms which title equals text <strong>formTitle</strong>.
        /// </summary>
        /// <param name="formTitle">The Form title to be search.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>List of forms which title equals text <strong>formTitle</strong></returns>
        public async Task<IEnumerable<FillFormData>> GetFormsByTitle(string formTitle, CancellationToken cancellationToken)
        {
            // Create a new parameter record
            var titleParameter = this.CreateParameter("Title", DbType.String, formTitle);
            var parameters = new IDatabaseParameter[] { titleParameter };

            // Only the table name and column are formatted into the text; the title value goes
            // through the parameter, so quotes in a title cannot change the query.
            var tmpQuery = new StringBuilder("SELECT * FROM ");
            tmpQuery.AppendFormat(
                CultureInfo.InvariantCulture,
                " {0} WHERE {1} = {2}",
                this.TableName,
                "Title",
                titleParameter.ParameterName);

            var result = await this.ExecuteResultSetAsync(tmpQuery.ToString(), parameters, cancellationToken);
            var fillfromDataCollection = new List<FillFormData>(result);
            foreach (var fillFormData in fillfromDataCollection)
            {
                // Each row is decrypted in place when the encryption setting is on; an empty
                // result gives an empty list.
                this.PreInitialize(fillFormData);
            }

            return fillfromDataCollection;
        }

        /// <summary>
        /// Decrypts form data.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns>Form data decrypted.</returns>
        protected override FillFormData PreInitialize(FillFormData instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // The flag is read as text and matched against "TRUE", the upper-cased form of
            // Boolean.TrueString; a missing, empty or differently cased value such as "True"
            // leaves the instance as stored, still encrypted.
            if (!string.IsNullOrEmpty(this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted"))
                && this.persistenceProvider.GetValue("WorkTasks_IsSQLiteDataEncrypted")
                == Boolean.TrueString.ToUpperInvariant())
            {
                instance.DecryptData(this.cryptographyProvider);
            }

            return instance;
        }

        /// <summary>
        /// Inserts a set of new form.
        /// </summary>
        /// <param name="newEntities">The forms to insert.</param>
        /// <returns>A task that represents the asynchronous insert operation.</returns>
        public override async Task InsertAsync(IEnumerable<FillFormData> newEntities, CancellationToken cancellationToken)
        {
            // Any failure, including a null newEntities, reaches the caller; the base insert rolls
            // back the forms it wrote.
            try
            {
                // Inserts clones encrypted with the provider, so the callers' instances keep their
                // readable values and are not changed by the save.
                var fillFormDataByCloned = newEntities.Select(fillFormData => fillFormData.CloneAndEncrypt(this.cryptographyProvider)).ToList();
                await base.InsertAsync(fillFormDataByCloned, cancellationToken);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Upgrade the stored forms.
        /// </summary>
        /// <returns>A task that represents the asynchronous upgrade operation.</returns>
        public async Task UpgradeDatabase(CancellationToken cancellationToken)
        {
            try
            {
                // Forms come from GetAllAsync, not GetFormsByTitle, so whether they are decrypted
                // before EncryptData runs depends on the base class calling PreInitialize.
                var forms = await this.GetAllAsync(cancellationToken);
                foreach (var form in forms)
                {
                    // The form is encrypted and is reset so the form will be encrypted again
                    // and saved.
                    form.EncryptData(this.cryptographyProvider);
                    // Each form is updated one at a time; if one update throws, the forms before
                    // it stay re-encrypted, the rest are left as they were, and the error reaches
                    // the caller.
                    await this.UpdateAsync(form, cancellationToken);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
