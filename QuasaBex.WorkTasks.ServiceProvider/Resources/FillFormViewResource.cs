/*
 * View payload for filling a form, with associated forms nested under _embedded.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class FillFormViewResource : AppResourceBase
    {
        /// <summary>
        /// View and FormParameters carry no JsonProperty, so they use their C# names under default
        /// settings.
        /// </summary>
        public string View { get; set; }

        public string FormParameters { get; set; }

        [JsonProperty("_embedded")]
        public EmbeddedAssociatedFormsMetadataResource Embedded { get; set;  }
    }
}
