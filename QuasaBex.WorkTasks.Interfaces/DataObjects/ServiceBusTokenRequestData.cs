using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// to pass the parameters to generate the Service Bus Access Token.
    /// </summary>
    [DataContract()]
    public class ServiceBusTokenRequestData
    {
        /// <summary>
        /// This is used for tokenMetadata.
        /// optional: if you want to use existing token of token metadata.
        /// </summary>
        [JsonProperty(PropertyName = "tokenMetadata")]
        public TokenData TokenMetadata { get; set; }

        /// <summary>
        /// This is used for service bus name.
        /// </summary>
        [JsonProperty(PropertyName = "serviceBusName")]
        public string ServiceBusName { get; set; }

        /// <summary>
        /// this is used service bus listener name.
        /// </summary>
        [JsonProperty(PropertyName = "listenerName")]
        public string ListenerName { get; set; }

        /// <summary>
        /// This is used key name.
        /// </summary>
        [JsonProperty(PropertyName = "keyName")]
        public string KeyName { get; set; }

        /// <summary>
        /// This is used to pass the key value.
        /// </summary>
        [JsonProperty(PropertyName = "keyValue")]
        public string KeyValue { get; set; }
    }
}
