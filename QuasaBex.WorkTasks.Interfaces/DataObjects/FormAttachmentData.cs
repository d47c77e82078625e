using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     This object is non visible to end users of the wtApp, 
    ///     it will abstract all attachments done against a particular local work item
    ///     
    ///     Please read the following notes ypu may see more then one instance of this object for a given 
    ///     work item if cache and upload scenario has been selected. 
    ///     
    ///     The "multiple instance" of this object per work item Id will only last until the upload process
    ///     has finished
    ///     
    ///     If upload has not been selected the you will see only a 1:1 relationship between the work item Id and
    ///     an instance of this object
    ///     
    ///     One more thing, even if more then one instance of this object is present per work item this will not 
    ///     represent the "upload" status of the work item as a whole, instead you have to enumerate all of these
    ///     objects in order to understand 
    /// </summary>
    [DebuggerNonUserCode]
    [Table("WT_FormAttachment")]
    public class FormAttachmentData : GenericData
    {
        #region Constructor

        public FormAttachmentData()
        {
            // Each new attachment gets a fresh Guid, so several rows can exist for one work item;
            // a loaded row's Id replaces this one.
            Id = Guid.NewGuid();
        }
        #endregion

        #region Properties

        public override string TableName
        {
            get
            {
                return "WT_FormAttachment";
            }
        }

        public override string IdFieldName
        {
            get
            {
                return "Id";
            }
        }

        [MapsToColumn("Id", DbType.String)]
        public Guid Id { get; set; }

        [MapsToColumn("FileName", DbType.String)]
        public string FileName { get; set; }

        /// <summary>
        /// Used by StorageType.UploadedFile
        /// </summary>
        [MapsToColumn("FilePath", DbType.String)]
        public string FilePath { get; set; }

        /// <summary>
        /// Used by StorageType.CachedFile
        /// </summary>
        [MapsToColumn("FileData", DbType.String)]
        public string FileData { get; set; }

        [MapsToColumn("ItemInConflict", DbType.Int32)]
        public bool ItemInConflict { get; set; }

        [MapsToColumn("IsSubmitted", DbType.Int32)]
        public bool IsSubmitted { get; set; }

        [MapsToColumn("RetryCount", DbType.Int32)]
        public int RetryCount { get; set; }

        [MapsToColumn("StorageType", DbType.Int32)]
        public int StorageType {get; set; }

        [MapsToColumn("Settings", DbType.String)]
        public string Settings {get; set; }

        [MapsToColumn("IsInbox", DbType.Int32)]
        public int IsInbox {get; set; }

        /// <summary>
        /// Builds an UPDATE for the mutable upload fields only; FileName, FilePath, StorageType,
        /// Settings and IsInbox are left as stored.
        /// </summary>
        public string UpdateStatement
        {
            get
            {
                var update = new StringBuilder();
                update.Append("UPDATE ");
                update.Append(TableName);
                // Booleans are written as 1 or 0 to match the Int32 columns they map to.
                update.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = {1},", "ItemInConflict", ItemInConflict ? 1 : 0);
                update.AppendFormat(CultureInfo.InvariantCulture, " {0} = {1},", "IsSubmitted", IsSubmitted ? 1 : 0);
                update.AppendFormat(CultureInfo.InvariantCulture, " {0} = {1},", "RetryCount", RetryCount);
                // Single quotes are doubled so the text stays inside the SQL string literal.
                // Example: O'Brien is written as 'O''Brien'.
                update.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}'", "FileData", FileData == null ? null : FileData.Replace("'", "''"));
                // The "B" format writes the Guid in braces, for example
                // {00000000-0000-0000-0000-000000000000}, so stored Ids must use the same format
                // or the WHERE clause matches no row.
                update.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));
                return update.ToString();
            }
        }
        #endregion
    }
}
