/*
 * Stores a named custom form file in WT_FormCustomFiles, with its content in Data and a
 * ResourceType string, and gives each new instance a fresh random Id. Only the table metadata
 * carries JsonIgnore, so the four mapped properties serialize under their C# names.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    [Table("WT_FormCustomFiles")]
    public class FormsCustomFileData : GenericData
    {
        #region Constructor

        public FormsCustomFileData()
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
                return "WT_FormCustomFiles";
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
        public Guid Id { get; set; }

        [MapsToColumn("Name", DbType.String)]
        public string Name { get; set; }

        [MapsToColumn("Data", DbType.String)]
        public string Data { get; set; }

        [MapsToColumn("ResourceType", DbType.String)]
        public string ResourceType { get; set; }
        #endregion
    }
}
