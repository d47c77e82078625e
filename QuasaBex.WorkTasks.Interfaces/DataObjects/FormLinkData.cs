/*
 * Describes one row of WT_FormLink, mapped like the other data objects but with its Id included in
 * the JSON. FormParameters is the only field that is encrypted. EncryptData and DecryptData
 * overwrite it in place through the given provider, so each encrypt must be matched by exactly one
 * decrypt. CloneAndEncrypt returns an encrypted copy while this instance keeps the plain text.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Form link data.
    /// 
    /// A navigation link that opens a fill form with its parameters.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_FormLink")]
    public class FormLinkData : GenericData
    {
        #region Constructor

        /// <summary>
        /// A new instance of the form link data.
        /// </summary>
        public FormLinkData()
        {
            Id = Guid.NewGuid();
        }
        #endregion

        #region Properties

        [JsonIgnore]
        public override string TableName
        {
            get
            {
                return "WT_FormLink";
            }
        }

        [JsonIgnore]
        public override string IdFieldName
        {
            get
            {
                return "Id";
            }
        }

        [MapsToColumn("Id", DbType.String, IsPrimaryKey = true)]
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [MapsToColumn("FormId", DbType.String)]
        [JsonProperty(PropertyName = "formId")]
        public Guid FormId { get; set; }

        [MapsToColumn("FormLinkTitle", DbType.String)]
        [JsonProperty(PropertyName = "formLinkTitle")]
        public string FormLinkTitle { get; set; }

        [MapsToColumn("FormParameters", DbType.String)]
        [JsonProperty(PropertyName = "formParameters")]
        public string FormParameters { get; set; }

        /// <summary>
        /// Stored in an Int32 column, unlike the Guid and text properties, which go to string
        /// columns.
        /// </summary>
        [MapsToColumn("MenuOrder", DbType.Int32)]
        [JsonProperty(PropertyName = "menuOrder")]
        public int MenuOrder { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Encrypts a copy so this instance keeps its plain parameters.
        /// </summary>
        public FormLinkData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            // Every mapped property is copied, Id included, so the copy stands for the same row; a
            // property added to the class must be added here too or the copy loses it.
            var clonedObj = new FormLinkData
            {
                Id = Id,
                FormId = FormId,
                FormLinkTitle = FormLinkTitle,
                FormParameters = FormParameters,
                MenuOrder = MenuOrder
            };
            clonedObj.EncryptData(cryptographyProvider);
            return clonedObj;
        }

        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            // A null provider throws before FormParameters is touched, so the value keeps its
            // current state.
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // The result replaces the text in place, so a second call encrypts the already
            // encrypted text again.
            FormParameters = cryptographyProvider.EncryptData(FormParameters);
        }

        public void DecryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // Expects text that EncryptData produced; the result overwrites it in place.
            FormParameters = cryptographyProvider.DecryptData(FormParameters);
        }
        #endregion
    }
}
