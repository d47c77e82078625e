/*
 * Settings for form pages, such as culture, localized strings, lookup timeout, server time offset,
 * theme path and the actor and user they belong to, are stored as a row of WT_FormPageDefaults and
 * filled from JSON. The Locales dictionary has no column of its own. RuntimeLocales stands in for
 * it as a JSON string, so the mapper stores and restores the dictionary through that text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_FormPageDefaults")]
    public class FormPageDefaultsData : GenericData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FormPageDefaultsData" /> class.
        /// </summary>
        public FormPageDefaultsData()
        {
            // A fresh Guid keeps a newly built instance from carrying Guid.Empty as its key, and
            // assigning Id afterwards replaces it.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Must match the Table attribute on the class, since both name the same table.
        /// </summary>
        public override string TableName => "WT_FormPageDefaults";

        public override string IdFieldName => "Id";

        /// <summary>
        /// Unique Id.
        /// </summary>
        [MapsToColumn("Id", SQLite.DbType.String)]
        public Guid Id { get; set; }

        /// <summary>
        /// Culture
        /// </summary>        
        [JsonProperty("culture")]
        [MapsToColumn("Culture", SQLite.DbType.String)]
        public string Culture { get; set; }

        /// <summary>
        /// Locales
        /// </summary>
        [JsonProperty("locales")]
        public Dictionary<string, string> Locales { get; set; }

        /// <summary>
        /// Reads and writes go straight through Locales with no cached copy. The getter serializes
        /// it each time, e.g. a map of Save to Enregistrer gives {"Save":"Enregistrer"}, and the
        /// setter parses such text into a new dictionary that replaces the old one.
        /// </summary>
        [MapsToColumn("RuntimeLocales", SQLite.DbType.String)]
        public string RuntimeLocales
        {
            get
            {
                return JsonConvert.SerializeObject(this.Locales);
            }
            set
            {
                this.Locales = JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
            }
        }

        /// <summary>
        /// Lookup Timeout
        /// </summary>
        [JsonProperty("lookupTimeout")]
        [MapsToColumn("LookupTimeout", SQLite.DbType.Int32)]
        public int LookupTimeout { get; set; }

        /// <summary>
        /// ServerTimeOffset
        /// </summary>
        [JsonProperty("serverTimeOffset")]
        [MapsToColumn("ServerTimeOffset", SQLite.DbType.String)]
        public string ServerTimeOffset { get; set; }

        /// <summary>
        /// Theme Path
        /// </summary>
        [JsonProperty("themePath")]
        [MapsToColumn("ThemePath", SQLite.DbType.String)]
        public string ThemePath { get; set; }

        /// <summary>
        /// Virtual Actor Id
        /// </summary>
        [JsonProperty("virtualActorId")]
        [MapsToColumn("VirtualActorId", SQLite.DbType.String)]
        public Guid VirtualActorId { get; set; }

        /// <summary>
        /// UserId
        /// </summary>
        [JsonProperty("userId")]
        [MapsToColumn("UserId", SQLite.DbType.String)]
        public string UserId { get; set; }
    }
}
