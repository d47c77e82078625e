using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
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

        [MapsToColumn("Id", DbType.String)]
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [MapsToColumn("Name", DbType.String)]
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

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
                var update = new StringBuilder();
                update.Append("UPDATE ");
                update.Append(TableName);
                // Only Data and Hash are updated, and quotes are doubled so the values stay inside
                // their SQL literals.
                update.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = '{1}',", "Data", Data == null ? null : Data.Replace("'", "''"));
                update.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}'", "Hash", Hash == null ? null : Hash.Replace("'", "''"));
                // The "B" format writes the Id in braces, so stored Ids must be written in the
                // same format to match.
                update.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));
                return update.ToString();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Encrypts a copy so this instance keeps its plain Data.
        /// </summary>
        public FormGridData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            var clonedObj = Clone();
            clonedObj.EncryptData(cryptographyProvider);
            return clonedObj;
        }

        /// <summary>
        /// A shallow field copy; string members are shared, which is harmless because strings are
        /// immutable.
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

        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // Data is replaced in place, so calling this twice encrypts the value twice.
            Data = cryptographyProvider.EncryptData(Data);
        }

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
