/*
 * Describes one row of WT_FormInvokeWorkflow. GenericData gets the table and key names from the
 * overridden properties, each MapsToColumn attribute ties a property to a column, and the Json
 * attributes choose what is sent. Only FormId, FormName, ButtonText and InstanceXml go into the
 * JSON; the key, the time, the conflict flag and the error message stay on the device. Each stored
 * row adds one to the outbox count that SecurityService caches.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// A workflow that a form button invokes; kept in the outbox until the server takes it.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_FormInvokeWorkflow")]
    public class FormInvokeWorkflowData : GenericData
    {
        public FormInvokeWorkflowData()
        {
            // A fresh Guid for each instance gives every new row its own primary key before it is
            // inserted.
            Id = Guid.NewGuid();
        }

        [JsonIgnore]
        public override string TableName { get { return "WT_FormInvokeWorkflow"; } }

        [JsonIgnore]
        public override string IdFieldName { get { return "Id"; } }

        [MapsToColumn("Id", DbType.String, IsPrimaryKey = true)]
        [JsonIgnore]
        public Guid Id { get; set; }

        [MapsToColumn("FormId", DbType.String)]
        [JsonProperty("formId")]
        public Guid FormId { get; set; }

        [MapsToColumn("FormName", DbType.String)]
        [JsonProperty("formName")]
        public string FormName { get; set; }

        [MapsToColumn("ButtonText", DbType.String)]
        [JsonProperty("buttonText")]
        public string ButtonText { get; set; }

        [MapsToColumn("InstanceXml", DbType.String)]
        [JsonProperty("instanceXml")]
        public string InstanceXml { get; set; }

        [MapsToColumn("UpdatedDateTime", DbType.String)]
        [JsonIgnore]
        public DateTime UpdatedDateTime { get; set; }

        [MapsToColumn("ItemInConflict", DbType.Int32)]
        [JsonIgnore]
        public bool ItemInConflict { get; set; }

        [MapsToColumn("ErrorMessage", DbType.String)]
        [JsonIgnore]
        public string ErrorMessage { get; set; }
    }
}
