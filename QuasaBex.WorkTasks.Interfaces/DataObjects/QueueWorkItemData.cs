/*
 * Records one work item listed in a queue as a WT_QueueWorkItem row, carrying a QueueId Guid that
 * matches the type of QueueData.Id. Bool and DateTime values sit in Int32 and String columns. No
 * constructor sets Id, so it stays Guid.Empty until assigned.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    [Table("WT_QueueWorkItem")]
    public class QueueWorkItemData : GenericData
    {
        #region Properties

        public override string TableName
        {
            get
            {
                return "WT_QueueWorkItem";
            }
        }

        public override string IdFieldName
        {
            get
            {
                return "Id";
            }
        }

        /// <summary>
        /// The JSON key WorkItemId, not Id, fills this property, and IdFieldName names its column
        /// as the table's key.
        /// </summary>
        [JsonProperty("WorkItemId")]
        [MapsToColumn("Id", DbType.String)]
        public Guid Id { get; set; }

        [MapsToColumn("Subject", DbType.String)]
        public string Subject { get; set; }

        [MapsToColumn("Body", DbType.String)]
        public string Body { get; set; }

        [MapsToColumn("Priority", DbType.String)]
        public string Priority { get; set; }

        [MapsToColumn("IsFlagged", DbType.Int32)]
        public bool IsFlagged { get; set; }

        [MapsToColumn("ActivityName", DbType.String)]
        public string ActivityName { get; set; }

        [MapsToColumn("WorkflowName", DbType.String)]
        public string WorkflowName { get; set; }

        [MapsToColumn("Timestamp", DbType.String)]
        public DateTime Timestamp { get; set; }

        [MapsToColumn("QueueId", DbType.String)]
        public Guid QueueId { get; set; }

        [MapsToColumn("AssignedTo", DbType.String)]
        public string AssignedTo { get; set; }

        [MapsToColumn("Status", DbType.String)]
        public string Status { get; set; }

        #endregion
    }
}
