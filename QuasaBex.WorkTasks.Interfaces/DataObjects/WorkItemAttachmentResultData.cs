/*
 * Wraps an attachment response under camel-case JSON keys: a list of FormAttachmentData, a single
 * FormAttachmentData, a numeric status code and a version string. Both attachment members start
 * non-null, so a response that omits them still yields usable defaults.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     Contains attachment data information.
    /// </summary>
    [DebuggerNonUserCode]
    public class WorkItemAttachmentResultData
    {
        #region Variables

        private IEnumerable<FormAttachmentData> workItemAttachmentDataList = new List<FormAttachmentData>();

        /// <summary>
        /// The default single attachment comes from FormAttachmentData's constructor and so already
        /// has a random Id. An omitted formAttachmentData therefore shows up as an object with a
        /// fresh Id and null file fields rather than as null.
        /// </summary>
        private FormAttachmentData workItemAttachmentData = new FormAttachmentData();
        #endregion

        #region Properties

        [JsonProperty(PropertyName = "formAttachmentDataList")]
        public IEnumerable<FormAttachmentData> WorkItemAttachmentDataList
        {
            get
            {
                return workItemAttachmentDataList;
            }

            set
            {
                workItemAttachmentDataList = value;
            }
        }

        [JsonProperty(PropertyName = "formAttachmentData")]
        public FormAttachmentData WorkItemAttachmentData
        {
            get
            {
                return workItemAttachmentData;
            }

            set
            {
                workItemAttachmentData = value;
            }
        }

        /// <summary>
        ///     Status code returned by a REST service.
        /// </summary>
        [JsonProperty(PropertyName = "statusCode")]
        public int StatusCode { get; set; }

        /// <summary>
        ///     Product version.
        /// </summary>
        [JsonProperty(PropertyName = "productVersion")]
        public string ProductVersion { get; set; }
        #endregion
    }
}
