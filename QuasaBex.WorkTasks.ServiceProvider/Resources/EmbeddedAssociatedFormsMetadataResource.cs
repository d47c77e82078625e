/*
 * Embedded block placed under _embedded in FillFormViewResource, listing associated forms; it
 * carries no status fields.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class EmbeddedAssociatedFormsMetadataResource
    {
        [JsonProperty("associatedForms")]
        public IEnumerable<FillFormData> AssociatedForms { get; set; }
    }
}
