/*
 * Maps the WT_DatabaseVersion row through which DatabaseManager's upgrade compares and records the
 * schema version.
 */
using System;
using System.Diagnostics;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// The version of the database schema; the table holds one row.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_DatabaseVersion")]
    public class DatabaseVersionData : GenericData
    {
        /// <summary>
        /// Each new instance gets a fresh Guid, so the row DatabaseManager creates when none is
        /// stored already has a key to save under.
        /// </summary>
        public DatabaseVersionData()
        {
            Id = Guid.NewGuid();
        }

        public override string TableName { get { return "WT_DatabaseVersion"; } }

        public override string IdFieldName { get { return "Id"; } }

        [MapsToColumn("Id", DbType.String, IsPrimaryKey = true)]
        public Guid Id { get; set; }

        [MapsToColumn("Version", DbType.String)]
        public string Version { get; set; }
    }
}
