using System;
using System.Diagnostics;
using System.Collections.Generic;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Form definition cached in WT_Form. ViewAndViewModel and FormParameters are the fields
    /// encrypted before storage.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_Form")]
    public class FillFormData : GenericData
    {
        public override string TableName => "WT_Form";

        public override string IdFieldName => "Id";

        /// <summary>
        /// Unique Identifier.
        /// </summary>        
        [JsonProperty("id")]
        [MapsToColumn("Id", SQLite.DbType.String, IsPrimaryKey = true)]
        public Guid Id { get; set; }

        /// <summary>
        /// Form Title.
        /// </summary>
        [JsonProperty("title")]
        [MapsToColumn("Title", SQLite.DbType.String)]
        public string Title { get; set; }

        /// <summary>
        /// Form Link Title.
        /// </summary>
        [JsonProperty("formLinkTitle")]
        [global::SQLite.Ignore]
        public string FormLinkTitle { get; set; }

        /// <summary>
        /// Form View and View Model.
        /// </summary>
        [MapsToColumn("ViewAndViewModel", SQLite.DbType.String)]
        public string ViewAndViewModel { get; set; }

        /// <summary>
        /// Version.
        /// </summary>
        [JsonProperty("version")]
        [MapsToColumn("Version", SQLite.DbType.String)]
        public string Version { get; set; }

        /// <summary>
        /// Last Updated Date time.
        /// </summary>
        [JsonProperty("lastUpdatedDateTime")]
        [MapsToColumn("LastUpdatedDateTime", SQLite.DbType.String)]
        public DateTime? LastUpdatedDateTime { get; set; }

        /// <summary>
        /// Gets or sets the associated workflow.
        /// </summary>
        /// <value>
        /// The associated workflow.
        /// </value>
        [JsonProperty("associatedWorkflow")]
        [MapsToColumn("AssociatedWorkflow", SQLite.DbType.String)]
        public string AssociatedWorkflow { get; set; }

        /// <summary>
        /// Form Parameters.
        /// </summary>
        [JsonProperty("parameters")]
        [MapsToColumn("FormParameters", SQLite.DbType.String)]
        public string FormParameters { get; set; }

        /// <summary>
        /// Form Link Parameters.
        /// </summary>
        [global::SQLite.Ignore]
        public string FormLinkParameters { get; set; }

        /// <summary>
        /// Gets or sets the lookup metadata.
        /// </summary>
        /// <value>
        /// The lookup metadata.
        /// </value>
        [JsonProperty("lookupMetadata")]
        [global::SQLite.Ignore]
        public IEnumerable<FormLookupData> LookupMetadata { get; set; }

        /// <summary>
        /// Gets or sets the grid metadata.
        /// </summary>
        /// <value>
        /// The grid metadata.
        /// </value>
        [JsonProperty("dataGridMetadata")]
        [global::SQLite.Ignore]
        public IEnumerable<FormGridData> DataGridMetadata { get; set; }

        /// <summary>
        /// Gets or sets the associated forms.
        /// </summary>
        /// <value>
        /// The associated forms.
        /// </value>
        [JsonProperty("associatedFormList")]
        [global::SQLite.Ignore]
        public IEnumerable<FillFormData> AssociatedFormList { get; set; }

        /// <summary>
        /// This method is to return the cloned copy and Encrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        /// <returns>Copy of current object.</returns>
        public FillFormData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            // Encrypts a copy so this instance keeps its plain values for use in memory.
            var copy = this.Clone();
            copy.EncryptData(cryptographyProvider);
            return copy;
        }

        /// <summary>
        /// This method is to return the cloned copy of current object.
        /// </summary>
        /// <returns>Copy of current object.</returns>
        public FillFormData Clone()
        {
            // Copies only the stored columns. FormLinkTitle, FormLinkParameters, LookupMetadata,
            // DataGridMetadata and AssociatedFormList are not copied, so a clone lacks them.
            return new FillFormData
            {
                Id = this.Id,
                Title = this.Title,
                ViewAndViewModel = this.ViewAndViewModel,
                Version = this.Version,
                LastUpdatedDateTime = this.LastUpdatedDateTime,
                FormParameters = this.FormParameters,
                AssociatedWorkflow = this.AssociatedWorkflow
            };
        }

        /// <summary>
        /// Method to encrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            // Encryption and decryption need a provider; both fail fast on null instead of leaving
            // fields half converted.
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // Only these two fields are encrypted. DecryptData must reverse the same set, so a
            // field added here must be added there as well.
            ViewAndViewModel = cryptographyProvider.EncryptData(ViewAndViewModel);
            FormParameters = cryptographyProvider.EncryptData(FormParameters);
        }

        /// <summary>
        /// Method to decrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        public void DecryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            ViewAndViewModel = cryptographyProvider.DecryptData(ViewAndViewModel);
            FormParameters = cryptographyProvider.DecryptData(FormParameters);
        }
    }
}
