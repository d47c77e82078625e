/*
 * Describes a work queue stored in WT_Queue and read from JSON. Nested objects have no column type
 * of their own, so AccessRights and UserDataList turn AccessRightsData and Users into JSON text
 * for their columns and back. The object properties themselves carry the JSON names.
 * WorkItemDataList holds the queue's QueueWorkItemData entries, whose QueueId is a Guid like this
 * Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using SQLite;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     BPM queue.
    /// </summary>
    [DebuggerNonUserCode]
    [Table("WT_Queue")]
    public class QueueData : GenericData
    {
        #region Variables

        /// <summary>
        /// Starts as an empty list, so WorkItemDataList is not null until a caller or the
        /// deserializer assigns null.
        /// </summary>
        private IEnumerable<QueueWorkItemData> workItemDataList = new List<QueueWorkItemData>();
        #endregion

        #region Properties

        public override string TableName
        {
            get
            {
                return "WT_Queue";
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
        ///     Queue Id.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        [MapsToColumn("Id", DbType.String, IsPrimaryKey = true)]
        public Guid Id { get; set; }

        /// <summary>
        ///     Queue name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [MapsToColumn("Name", DbType.String)]
        public string Name { get; set; }

        /// <summary>
        /// Run-time access rights conditioned by the queue for the work items inside.
        /// </summary>
        [JsonProperty(PropertyName = "accessRights")]
        public QueueRuntimeAccessRightsData AccessRightsData { get; set; }

        /// <summary>
        /// Column text for AccessRightsData. A null object is stored as an empty string, and an
        /// empty or null string reads back as null, so the round trip keeps null. Setting this
        /// replaces AccessRightsData with a newly deserialized object.
        /// </summary>
        [MapsToColumn("AccessRights", DbType.String)]
        public string AccessRights {
            get
            {
                if (AccessRightsData != null)
                    return JsonConvert.SerializeObject(AccessRightsData);
                return string.Empty;
            }
            set
            {
                AccessRightsData = string.IsNullOrEmpty(value) ? 
                    null : JsonConvert.DeserializeObject<QueueRuntimeAccessRightsData>(value);
            }
        }

        /// <summary>
        ///     Indicates the users inside the queue.
        /// </summary>
        [JsonProperty(PropertyName = "users")]
        [global::SQLite.Ignore]
        public IEnumerable<UserData> Users { get; set; }

        /// <summary>
        /// Users is ignored by SQLite and stored through this property in the Users column. An
        /// empty list is written as an empty string, which reads back as null, so an empty Users
        /// does not survive a round trip. A non-empty value comes back as a List&lt;UserData&gt;.
        /// </summary>
        [MapsToColumn("Users", DbType.String)]
        [global::SQLite.Column("Users")]
        public string UserDataList
        {
            get
            {
                if (Users != null && Users.Any())
                    return JsonConvert.SerializeObject(Users);
                return string.Empty;
            }
            set
            {
                Users = string.IsNullOrEmpty(value) ?
                    null : JsonConvert.DeserializeObject<List<UserData>>(value);
            }
        }

        /// <summary>
        ///     A list of work item objects which are apart of a given queue.
        /// </summary>
        [JsonProperty(PropertyName = "workItems")]
        public IEnumerable<QueueWorkItemData> WorkItemDataList
        {
            get
            {
                return workItemDataList;
            }

            set
            {
                workItemDataList = value;
            }
        }

        #endregion
    }
}
