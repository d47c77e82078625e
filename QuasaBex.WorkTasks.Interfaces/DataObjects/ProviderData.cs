/*
 * JSON shape of one provider entry. The JSON keys differ from the property names, so "name" fills
 * InstanceName and "url" fills RedirectUrl.
 */
using System.Diagnostics;

using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DebuggerNonUserCode]
    public class ProviderData
    {
        /// <summary>
        /// Provider Name
        /// </summary>        
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Provider Instance
        /// </summary>        
        [JsonProperty("name")]
        public string InstanceName { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string RedirectUrl { get; set; }
    }
}
