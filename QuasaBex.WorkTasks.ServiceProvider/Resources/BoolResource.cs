/*
 * Payload wrapping a single boolean outcome, serialized as result, alongside the inherited status
 * fields.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class BoolResource : AppResourceBase
    {
        [JsonProperty("result")]
        public bool Result { get; set; }
    }
}
