/*
 * Maps a form's data grid to a WT_FormGridData row and to JSON with camel-case names, with
 * TableName and IdFieldName kept out of the JSON. Only Data is ever encrypted: CloneAndEncrypt
 * gives an encrypted copy for storage and leaves this instance readable, while DecryptData turns a
 * stored value back in place. UpdateStatement rewrites Data and Hash only, so Name and the flag
 * keep their first stored values.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using QuasaBex.WorkTasks.Interfaces.Security;
using Newtonsoft.Json;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Form grid data.
    /// 
    /// Contains information for a given form's data grid.
    /// </summary>
    [DebuggerNonUserCode]
    [Table("WT_FormGridData")]
    public class FormGridData : GenericData
    {
        #region Constructor

        /// <summary>
        /// A new instance of the form grid data.
        /// </summary>
        public FormGridData()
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
                return "WT_FormGridData";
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

        /// <summary>
        /// Unlike DatabaseVersionData, Id isn't marked IsPrimaryKey, so DatabaseManager's CREATE
        /// TABLE script gives this column no PRIMARY KEY.
        /// </summary>
        [MapsToColumn("Id", DbType.String)]
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [MapsToColumn("Name", DbType.String)]
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// A bool mapped as Int32, so the generated table declares this column INTEGER.
        /// </summary>
        [MapsToColumn("ExtendedInformationEnabled", DbType.Int32)]
        [JsonProperty(PropertyName = "extendedInformationEnabled")]
        public bool ExtendedInformationEnabled { get; set; }

        [MapsToColumn("Data", DbType.String)]
        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }


        [MapsToColumn("Hash", DbType.String)]
        [JsonProperty(PropertyName = "hash")]
        public string Hash { get; set; }

        [JsonIgnore]
        public string UpdateStatement
        {
            get
            {
                // Only Data and Hash are updated; their values and the Id (in the "B" format, braces,
                // as the Ids are stored) go in as the parameters @Data, @Hash and @Id.
                return string.Format(CultureInfo.InvariantCulture, "UPDATE {0} SET Data = @Data, Hash = @Hash WHERE Id = @Id", TableName);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Encrypts a copy rather than this object, so a caller can store the encrypted form and
        /// keep showing the plain Data.
        /// </summary>
        public FormGridData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            var clonedObj = Clone();
            clonedObj.EncryptData(cryptographyProvider);
            return clonedObj;
        }

        /// <summary>
        /// Member-wise copy of all five mapped values; Id is kept, so the copy names the same row.
        /// </summary>
        public FormGridData Clone()
        {
            return new FormGridData
            {
                Id = Id,
                Name = Name,
                ExtendedInformationEnabled = ExtendedInformationEnabled,
                Data = Data,
                Hash = Hash
            };
        }

        /// <summary>
        /// Only Data goes through the provider; Name and Hash stay as they are, and a null provider
        /// throws before Data changes.
        /// </summary>
        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            Data = cryptographyProvider.EncryptData(Data);
        }

        /// <summary>
        /// Reverses EncryptData in place on Data, with the same null check on the provider.
        /// </summary>
        public void DecryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            Data = cryptographyProvider.DecryptData(Data);
        }
        #endregion
    }
}
