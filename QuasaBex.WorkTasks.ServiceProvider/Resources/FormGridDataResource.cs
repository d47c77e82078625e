/*
 * Grid data payload carrying the data as a single string plus a hash, both serialized under
 * lowercase names.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class FormGridDataResource : AppResourceBase
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }
    }
}
