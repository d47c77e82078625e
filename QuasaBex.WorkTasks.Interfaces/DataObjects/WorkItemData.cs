using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Work item cached in WT_WorkItem. Subject, Body, InstanceXml and FormParameters are the
    /// fields encrypted at rest.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_WorkItem")]
    public class WorkItemData : GenericData
    {
        private FillFormData invokeFormMetadata;

        public override string TableName => "WT_WorkItem";

        public override string IdFieldName => "Id";

        /// <summary>
        /// Workitem identifier.
        /// </summary>
        [JsonProperty("WorkItemId")]
        [MapsToColumn("Id", SQLite.DbType.String)]
        public Guid Id { get; set; }

        /// <summary>
        /// Subject of workitem.
        /// </summary>
        [MapsToColumn("Subject", SQLite.DbType.String)]
        public string Subject { get; set; }

        /// <summary>
        /// Detailed description of workitem.
        /// </summary>
        [MapsToColumn("Body", SQLite.DbType.String)]
        public string Body { get; set; }

        /// <summary>
        /// Work item priority.
        /// </summary>
        [MapsToColumn("Priority", SQLite.DbType.String)]
        public string Priority { get; set; }

        /// <summary>
        /// Is work item flagged?
        /// </summary>
        [MapsToColumn("IsFlagged", SQLite.DbType.Int32)]
        public bool IsFlagged { get; set; }

        /// <summary>
        /// Activity name from which work item is generated.
        /// </summary>
        [MapsToColumn("ActivityName", SQLite.DbType.String)]
        public string ActivityName { get; set; }

        /// <summary>
        /// Workflow name from which work item is generated. 
        /// </summary>
        [MapsToColumn("WorkflowName", SQLite.DbType.String)]
        public string WorkflowName { get; set; }

        /// <summary>
        /// Execution details identifier to decide whether this is change execution or new instance.
        /// </summary>
        [MapsToColumn("ExecutionDetailsId", SQLite.DbType.Int32)]
        public int ExecutionDetailsId { get; set; }

        /// <summary>
        /// If form's save button shop true, other hide it.
        /// </summary>
        [MapsToColumn("ShowSaveAsDraft", SQLite.DbType.Int32)]
        public bool ShowSaveAsDraft { get; set; }

        /// <summary>
        /// Close when Save as draft happens.
        /// </summary>
        [MapsToColumn("CloseOnSaveAsDraft", SQLite.DbType.Int32)]
        public bool CloseOnSaveAsDraft { get; set; }

        /// <summary>
        /// When data object was created.
        /// This is our internal check, to schedule calling refresh queue on home page.
        /// </summary>
        [MapsToColumn("Timestamp", SQLite.DbType.String)]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// InvokeForm identifier.
        /// </summary>
        [MapsToColumn("InvokeFormId", SQLite.DbType.String)]
        public Guid InvokeFormId { get; set; }

        /// <summary>
        /// Not mapped to a column; only InvokeFormId is stored. Setting it keeps InvokeFormId in
        /// step, and null sets the id to Guid.Empty.
        /// </summary>
        public FillFormData InvokeFormMetadata
        {
            get
            {
                return this.invokeFormMetadata;
            }

            set
            {
                // The id is set before the field, so both agree once the setter finishes.
                this.InvokeFormId = value != null ? value.Id : Guid.Empty;
                this.invokeFormMetadata = value;
            }
        }

        /// <summary>
        /// XML string containing all serialized workflow instance variables.        
        /// </summary>
        [MapsToColumn("InstanceXml", SQLite.DbType.String)]
        public string InstanceXml { get; set; }

        /// <summary>
        /// Empty string in Work item normal scenario; 
        /// In case of HyperLink or Push notification contains parameters from parameter set, passed to form.
        /// </summary>
        [MapsToColumn("FormParameters", SQLite.DbType.String)]
        public string FormParameters { get; set; }

        /// <summary>
        /// Contains additional data for the work item field.
        /// </summary>
        public WorkItemFieldData WorkItemFieldData { get; set; }

        /// <summary>
        /// JSON view of WorkItemFieldData for its column. A null object is stored as an empty
        /// string rather than null, and an empty or null value reads back as null.
        /// </summary>
        [MapsToColumn("WorkItemField", SQLite.DbType.String)]
        public string WorkItemField
        {
            get
            {
                return this.WorkItemFieldData == null ? string.Empty : JsonConvert.SerializeObject(this.WorkItemFieldData);
            }

            set
            {
                this.WorkItemFieldData = string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<WorkItemFieldData>(value);
            }
        }

        /// <summary>
        /// Can be submitted back to same bookmark or queue (we can add any restrictions from this end for specific workitem?). 
        /// </summary>
        public bool CanPutBackInSameQueue { get; set; }

        /// <summary>
        /// Updating workitem when data is submitted, and dependent form is not stand alone.
        /// </summary>
        public string UpdateStatementForWorkItemFlag
        {
            // Builds an update that changes only the flag, stored as 1 or 0.
            get
            {
                var builder = new StringBuilder();
                builder.Append("UPDATE ");
                builder.Append(TableName);
                builder.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = {1}", "IsFlagged", IsFlagged ? 1 : 0);
                // The "B" format writes the id in braces, e.g.
                // {0f8fad5b-d9cb-469f-a165-70867728950c}, so stored ids must use the same format
                // to match.
                builder.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));

                return builder.ToString();
            }
        }

        /// <summary>
        /// Updating part value in case of auto refresh is disable and processed work item is open.
        /// </summary>
        public string UpdateStatement
        {
            // Values are quote-escaped by EscapeSqlParameter, and null fields are written as empty
            // strings. They are taken as held at the time, so if this object is encrypted, the
            // encrypted text is what gets written.
            get
            {
                var builder = new StringBuilder();
                builder.Append("UPDATE ");
                builder.Append(TableName);
                builder.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = '{1}',", "Subject", EscapeSqlParameter(Subject));
                builder.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "Body", EscapeSqlParameter(Body));
                builder.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "InstanceXml", EscapeSqlParameter(InstanceXml));
                builder.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}'", "FormParameters", EscapeSqlParameter(FormParameters));
                builder.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));

                return builder.ToString();
            }
        }

        /// <summary>
        /// This method is to return the cloned copy and Encrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        /// <returns>Copy of current object.</returns>
        public WorkItemData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            var copy = this.Clone();
            copy.EncryptData(cryptographyProvider);
            return copy;
        }

        /// <summary>
        /// This method is to return the cloned copy of current object.
        /// </summary>
        /// <returns>Copy of current object.</returns>
        public WorkItemData Clone()
        {
            // InvokeFormMetadata and CanPutBackInSameQueue are not copied; the clone keeps
            // InvokeFormId only. WorkItemField is copied through its JSON form, so the clone gets
            // its own WorkItemFieldData instance.
            return new WorkItemData
            {
                Id = this.Id,
                Priority = this.Priority,
                IsFlagged = this.IsFlagged,
                Subject = this.Subject,
                Body = this.Body,
                ActivityName = this.ActivityName,
                WorkflowName = this.WorkflowName,
                ExecutionDetailsId = this.ExecutionDetailsId,
                CloseOnSaveAsDraft = this.CloseOnSaveAsDraft,
                ShowSaveAsDraft = this.ShowSaveAsDraft,
                InvokeFormId = this.InvokeFormId,
                InstanceXml = this.InstanceXml,
                FormParameters = this.FormParameters,
                WorkItemField = this.WorkItemField,
                Timestamp = this.Timestamp
            };
        }

        /// <summary>
        /// Method to encrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // The fields here must match those in DecryptData, or a stored value cannot be read
            // back.
            Subject = cryptographyProvider.EncryptData(Subject);
            Body = cryptographyProvider.EncryptData(Body);
            InstanceXml = cryptographyProvider.EncryptData(InstanceXml);
            FormParameters = cryptographyProvider.EncryptData(FormParameters);
        }

        /// <summary>
        /// Method to decrypt the confidential properties.
        /// </summary>
        /// <param name="cryptographyProvider"></param>
        public void DecryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            Subject = cryptographyProvider.DecryptData(Subject);
            Body = cryptographyProvider.DecryptData(Body);
            InstanceXml = cryptographyProvider.DecryptData(InstanceXml);
            FormParameters = cryptographyProvider.DecryptData(FormParameters);
        }
    }
}
