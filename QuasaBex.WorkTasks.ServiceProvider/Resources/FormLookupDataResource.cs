/*
 * Lookup data payload: a data string, display and value column strings, and a hash.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class FormLookupDataResource : AppResourceBase
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        /// <summary>
        /// Set independently of Data; nothing here checks them against it.
        /// </summary>
        [JsonProperty("displayColumn")]
        public string DisplayColumn { get; set; }

        [JsonProperty("valueColumn")]
        public string ValueColumn { get; set; }
        
        [JsonProperty("hash")]
        public string Hash { get; set; }
    }
}
