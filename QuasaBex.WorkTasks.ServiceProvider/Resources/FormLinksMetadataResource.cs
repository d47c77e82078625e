/*
 * Payload listing form navigation links under navigationLinks.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class FormLinksMetadataResource : AppResourceBase
    {
        /// <summary>
        /// Backed by a readonly list that starts empty, so it is never null; links are added in
        /// place.
        /// </summary>
        [JsonProperty(PropertyName = "navigationLinks")]
        public IList<FormLinkData> FormLinkMetadataList => formLinkMetadataList;

        private readonly List<FormLinkData> formLinkMetadataList = new List<FormLinkData>();
    }
}
