/*
 * JSON shape of service bus settings. With DataContract on the class, Newtonsoft serializes only
 * attributed members, and "issuerKey" maps to Key.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DataContract()]
    public class ServiceBusData
    {
        [JsonProperty(PropertyName = "serviceBusName")]
        public string ServiceBusName { get; set; }

        [JsonProperty(PropertyName = "issuer")]
        public string Issuer { get; set; }

        [JsonProperty(PropertyName = "issuerKey")]
        public string Key { get; set; }

        [JsonProperty(PropertyName = "listener")]
        public string Listener { get; set; }
    }
}
