/*
 * Error payload that adds an errorDescription JSON field to the inherited status code and product
 * version.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class AppErrorResource : AppResourceBase
    {
        [JsonProperty("errorDescription")]
        public string ErrorDescription { get; set; }
    }
}
