/*
 * Holds one form lookup both as a row of WT_FormLookupData and as JSON with camel-case keys.
 * TableName and IdFieldName are the GenericData overrides that name the table and its key column.
 * UpdateStatement builds SQL that rewrites only Data and Hash of an existing row. Distinct merges
 * lookups that share a Name before they are stored. Data can be switched between plain and
 * encrypted text in place with EncryptData and DecryptData, or encrypted on a copy with
 * CloneAndEncrypt so the caller's object keeps its plain value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using QuasaBex.WorkTasks.Interfaces.Security;
using Newtonsoft.Json;
using System.Collections.Generic;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Form lookup data.
    /// 
    /// Contains information for a given form's lookup.
    /// </summary>
    [DebuggerNonUserCode]
    [Table("WT_FormLookupData")]
    public class FormLookupData : GenericData
    {
        #region Constructor

        /// <summary>
        /// A new instance of the form lookup data.
        /// </summary>
        public FormLookupData()
        {
            // Each new lookup gets a fresh random Id; an Id read from JSON, or copied by Clone,
            // overwrites it after the constructor runs.
            Id = Guid.NewGuid();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Kept out of JSON, as are IdFieldName and UpdateStatement, so only the properties with
        /// JsonProperty names are serialized.
        /// </summary>
        [JsonIgnore]
        public override string TableName
        {
            get
            {
                return "WT_FormLookupData";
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

        [MapsToColumn("DisplayColumn", DbType.String)]
        [JsonProperty(PropertyName = "displayColumn")]
        public string DisplayColumn { get; set; }

        [MapsToColumn("ValueColumn", DbType.String)]
        [JsonProperty(PropertyName = "valueColumn")]
        public string ValueColumn { get; set; }

        [MapsToColumn("Hash", DbType.String)]
        [JsonProperty(PropertyName = "hash")]
        public string Hash { get; set; }

        [JsonIgnore]
        public string UpdateStatement
        {
            get
            {
                // Single quotes in Data and Hash are doubled so each value stays inside its SQL
                // string literal, e.g. It's becomes 'It''s'; a null value formats as nothing and
                // gives ''. Id is written in "B" form (hyphenated digits in braces), so the WHERE
                // clause matches only a row whose Id text uses that form.
                var update = new StringBuilder();
                update.Append("UPDATE ");
                update.Append(TableName);
                update.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = '{1}',", "Data", Data == null ? null : Data.Replace("'", "''"));
                update.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}'", "Hash", Hash == null ? null : Hash.Replace("'", "''"));
                update.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));
                return update.ToString();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Keeps the first object seen for each Name, in input order, comparing names with
        /// case-sensitive ordinal ==. The caller's own instances are returned and changed, not
        /// copies. Example: A(false), B(false), A(true) gives [A, B], where A is the first A
        /// instance with ExtendedInformationEnabled now true and Hash "0"; the second A's other
        /// values are dropped. Null input gives an empty list.
        /// </summary>
        public static IEnumerable<FormLookupData> Distinct(IEnumerable<FormLookupData> lookupList)
        {
            var distinctLookupList = new List<FormLookupData>();

            if (lookupList == null) 
                return distinctLookupList;

            foreach (var lookup in lookupList)
            {
                var lookupFound = distinctLookupList.Find(x => x.Name == lookup.Name);
                if (lookupFound == null)
                {
                    lookup.Hash = "0";
                    distinctLookupList.Add(lookup);
                }
                else
                {
                    // ExtendedInformationEnabled only moves from false to true, so once any
                    // duplicate has it set the kept lookup keeps it. Hash is reset to "0" on every
                    // merge as well as on the first add.
                    lookupFound.ExtendedInformationEnabled = lookup.ExtendedInformationEnabled ? lookup.ExtendedInformationEnabled : lookupFound.ExtendedInformationEnabled;
                    lookupFound.Hash = "0";
                }
            }
            return distinctLookupList;
        }

        /// <summary>
        /// Clones before encrypting so the caller's instance keeps plain Data; a null provider
        /// throws ArgumentNullException from EncryptData after the clone has been made.
        /// </summary>
        public FormLookupData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            var clonedObj = Clone();
            clonedObj.EncryptData(cryptographyProvider);
            return clonedObj;
        }

        /// <summary>
        /// Copies all seven mapped values, including Id, so the copy refers to the same row; the
        /// strings are shared references, not duplicated.
        /// </summary>
        public FormLookupData Clone()
        {
            return new FormLookupData
            {
                Id = Id,
                Name = Name,
                ExtendedInformationEnabled = ExtendedInformationEnabled,
                Data = Data,
                DisplayColumn = DisplayColumn,
                ValueColumn = ValueColumn,
                Hash = Hash
            };
        }

        /// <summary>
        /// Replaces only Data with the provider's output, leaving Name, Hash and the column
        /// settings readable. DecryptData reverses it and rejects a null provider the same way.
        /// </summary>
        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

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
