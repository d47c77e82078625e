/*
 * Fill-form metadata payload: the fillforms list, a label, and an _embedded block with page
 * defaults and the landing form.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class FillFormsMetadataResource : AppResourceBase
    {
        /// <summary>
        /// Get-only over a readonly list, so it is never null; callers add items instead of
        /// assigning a list.
        /// </summary>
        [JsonProperty(PropertyName = "fillforms")]
        public IList<FillFormData> FillFormMetadataList => fillFormMetadataList;

        [JsonProperty("_embedded")]
        public EmbeddedFormMetadataResource Embedded { get; set; }

        [JsonProperty("fillFormLabel")]
        public string FillFormLabel { get; set; }

        private readonly List<FillFormData> fillFormMetadataList = new List<FillFormData>();
    }
}
