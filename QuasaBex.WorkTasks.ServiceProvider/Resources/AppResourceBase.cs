/*
 * Base for most payloads here, carrying a status code and a product version serialized as
 * statusCode and productVersion.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class AppResourceBase
    {
        [JsonProperty(PropertyName = "statusCode")]
        public int StatusCode { get; set; }
        [JsonProperty(PropertyName = "productVersion")]
        public string ProductVersion { get; set; }
    }
}
