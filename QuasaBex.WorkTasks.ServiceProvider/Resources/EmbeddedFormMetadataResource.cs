/*
 * Embedded block for FillFormsMetadataResource, holding page defaults and the landing form's
 * metadata.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class EmbeddedFormMetadataResource
    {
        /// <summary>
        /// Read-only and created with the object, so it is never null.
        /// </summary>
        [JsonProperty("pageDefaults")]
        public FormPageDefaultsData PageDefaults => pageDefaults;

        [JsonProperty("landingForm")]
        public FillFormData LandingFormMetadata { get; set; }

        private readonly FormPageDefaultsData pageDefaults = new FormPageDefaultsData();
    }
}
