using System.Collections.Generic;
using System.Diagnostics;

using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// Repository entry from the server, listing the providers it exposes under the same JSON
    /// naming as ProviderData.
    /// </summary>
    [DebuggerNonUserCode]
    public class RepositoryData
    {
        /// <summary>
        /// Repository Name
        /// </summary>        
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Repository Instance
        /// </summary>       
        [JsonProperty(PropertyName = "name")]
        public string InstanceName { get; set; }

        /// <summary>
        /// List of Providers this repository exposes.
        /// </summary>        
        [JsonProperty(PropertyName = "providerList")]
        public IEnumerable<ProviderData> ProviderList { get; set; }
    }
}
