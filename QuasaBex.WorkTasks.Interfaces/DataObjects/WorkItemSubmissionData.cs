using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Represents a work item submission and the necessary data to send to the business process server.
    /// </summary>
    [DebuggerNonUserCode]
    [global::SQLite.Table("WT_OutboxWorkItems")]
    public class WorkItemSubmissionData : GenericData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemSubmissionData"/> class.
        /// </summary>
        public WorkItemSubmissionData()
        {
            // Each new instance gets its own outbox row key.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemSubmissionData"/> class with the specified identifier.
        /// </summary>
        /// <param name="id">The id or <see cref="Guid.Empty"/>.</param>
        public WorkItemSubmissionData(Guid id)
        {
            // Guid.Empty is accepted as given.
            Id = id;
        }

        /// <summary>
        /// Gets the name of the SQLite table where this object is stored in the device.
        /// </summary>
        [JsonIgnore]
        public override string TableName
        {
            get
            {
                // Must stay equal to the Table attribute on this class.
                return "WT_OutboxWorkItems";
            }
        }

        /// <summary>
        /// Gets the name of the column that serves as primary key in the SQLite table where this object is stored.
        /// </summary>
        [JsonIgnore]
        public override string IdFieldName
        {
            get
            {
                // Must stay equal to the MapsToColumn name on Id.
                return "Id";
            }
        }

        /// <summary>
        /// Gets or sets the id of this object in the device.
        /// </summary>
        [JsonIgnore]
        [MapsToColumn("Id", DbType.String)]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the id of the work item.
        /// </summary>
        [JsonProperty("id")]
        [MapsToColumn("WorkItemId", DbType.String)]
        public Guid WorkItemId { get; set; }

        /// <summary>
        /// Gets or sets the subject of the work item submission to create.
        /// </summary>
        [JsonIgnore]
        [MapsToColumn("Subject", DbType.String)]
        public string Subject { get; set; }

        /// <summary>
        /// Gets or sets the body of the work item submission to create.
        /// </summary>
        [JsonIgnore]
        [MapsToColumn("Body", DbType.String)]
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the name of the workflow that is being executed.
        /// </summary>
        [JsonProperty("workflow")]
        [MapsToColumn("WorkflowName", DbType.String)]
        public string WorkflowName { get; set; }

        /// <summary>
        /// Gets or sets the button that was clicked.
        /// </summary>
        [JsonProperty("buttonClicked")]
        [MapsToColumn("ButtonClicked", DbType.String)]
        public string ButtonClicked { get; set; }

        /// <summary>
        /// Gets or sets the comments.
        /// </summary>
        [JsonProperty("comments")]
        [MapsToColumn("Comments", DbType.String)]
        public string Comments { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the object was last updated.
        /// </summary>
        [JsonIgnore]
        [MapsToColumn("UpdatedDateTime", DbType.String)]
        public DateTime UpdatedDateTime { get; set; }

        /// <summary>
        /// Gets or sets whether the object is in conflict or not.
        /// </summary>
        [JsonIgnore]
        [MapsToColumn("ItemInConflict", DbType.Int32)]
        public bool ItemInConflict { get; set; }

        /// <summary>
        /// Gets or sets the XML of the task instance that is being worked on.
        /// </summary>
        [JsonProperty("instanceXml")]
        [MapsToColumn("InstanceXml", DbType.String)]
        public string InstanceXml { get; set; }

        /// <summary>
        /// Gets the SQL statement to update this object's data in the device.
        /// </summary>
        [JsonIgnore]
        public string UpdateStatement
        {
            get
            {
                var result = new StringBuilder();
                // WorkItemId, WorkflowName and ButtonClicked are not in the SET list, so an update
                // leaves their stored values unchanged.
                result.Append("UPDATE ");
                result.Append(TableName);
                // Seconds precision with invariant culture, so fractional seconds are dropped and
                // the text never depends on the device locale. A null or empty property further
                // down is written as '' rather than SQL NULL, because AppendFormat renders a null
                // argument as an empty string.
                result.AppendFormat(CultureInfo.InvariantCulture, " SET {0} = '{1}',", "UpdatedDateTime", UpdatedDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                result.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "InstanceXML", EscapeSqlValue(InstanceXml));
                result.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "Subject", EscapeSqlValue(Subject));
                result.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "Body", EscapeSqlValue(Body));
                result.AppendFormat(CultureInfo.InvariantCulture, " {0} = '{1}',", "Comments", EscapeSqlValue(Comments));
                // Written unquoted as 1 or 0 to match the Int32 column mapping of this bool.
                result.AppendFormat(CultureInfo.InvariantCulture, " {0} = {1}", "ItemInConflict", (ItemInConflict ? 1 : 0));
                // The "B" format writes the Guid in braces, as
                // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}. The WHERE matches only a row whose
                // stored Id text has that exact form.
                result.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0} = '{1}'", "Id", Id.ToString("B"));
                return result.ToString();
            }
        }

        /// <summary>
        /// Creates a clone of this object with serialized and encrypted data.
        /// </summary>
        /// <param name="cryptographyProvider">The cryptography provider to use for encrypting data.</param>
        /// <returns>Serialized and encrypted clone of this object.</returns>
        public WorkItemSubmissionData CloneAndEncrypt(ICryptographyProvider cryptographyProvider)
        {
            // The copy is encrypted so the caller's instance keeps its plaintext. The clone keeps
            // the same Id, so it maps to the same row.
            WorkItemSubmissionData result = Clone();
            result.EncryptData(cryptographyProvider);
            return result;
        }

        /// <summary>
        /// Creates a clone of this object.
        /// </summary>
        /// <returns>Clone of this object</returns>
        public WorkItemSubmissionData Clone()
        {
            // The parameterless constructor makes a new Guid, which the Id initializer then
            // replaces.
            return new WorkItemSubmissionData()
            {
                Id = Id,
                WorkItemId = WorkItemId,
                Subject = Subject,
                Body = Body,
                WorkflowName = WorkflowName,
                ButtonClicked = ButtonClicked,
                Comments = Comments,
                UpdatedDateTime = UpdatedDateTime,
                ItemInConflict = ItemInConflict,
                InstanceXml = InstanceXml
            };
        }

        /// <summary>
        /// Encrypts the sensitive data in this object.
        /// </summary>
        /// <param name="cryptographyProvider">The cryptography provider to use for encryption.</param>
        public void EncryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // Only these four fields are encrypted. WorkItemId, WorkflowName and ButtonClicked
            // stay readable. Calling this twice encrypts twice, so each call needs exactly one
            // matching DecryptData.
            Subject = cryptographyProvider.EncryptData(Subject);
            Body = cryptographyProvider.EncryptData(Body);
            Comments = cryptographyProvider.EncryptData(Comments);
            InstanceXml = cryptographyProvider.EncryptData(InstanceXml);
        }

        /// <summary>
        /// Decrypts the encrypted data in this object.
        /// </summary>
        /// <param name="cryptographyProvider">The cryptography provider to use for decryption.</param>
        public void DecryptData(ICryptographyProvider cryptographyProvider)
        {
            if (cryptographyProvider == null)
            {
                throw new ArgumentNullException("cryptographyProvider", "ICryptographyProvider cannot be null.");
            }

            // Must run on data encrypted by the same provider's EncryptData, once per encryption.
            Subject = cryptographyProvider.DecryptData(Subject);
            Body = cryptographyProvider.DecryptData(Body);
            Comments = cryptographyProvider.DecryptData(Comments);
            InstanceXml = cryptographyProvider.DecryptData(InstanceXml);
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeSqlValue(string value)
        {
            // Doubles each single quote so the value stays inside its quoted literal, e.g. it's
            // becomes it''s. Only the quote character is handled.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
