/*
 * Client credentials and access and refresh tokens under camel-case JSON keys; DataContract makes
 * Newtonsoft include only the attributed properties.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    [DataContract()]
    public class TokenData
    {
        /// <summary>
        /// Lets a serializer create the object before filling its properties.
        /// </summary>
        public TokenData()
        {
        }

        /// <summary>
        /// Fills the client id, secret and access token, and RefreshToken stays null.
        /// </summary>
        public TokenData(string clientId, string clientSecret, string token)
        {
            this.ClientId = clientId;
            this.ClientSecret = clientSecret;
            this.AccessToken = token;
        }

        [JsonProperty(PropertyName = "clientId")]
        public string ClientId { get; set; }

        [JsonProperty(PropertyName = "clientSecret")]
        public string ClientSecret { get; set; }

        [JsonProperty(PropertyName = "accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "refreshToken")]
        public string RefreshToken { get; set; }
    }
}
