/*
 * Carries a coordinate pair as strings; ToString returns it as JSON, e.g.
 * {"latitude":"1.5","longitude":"2.0"}.
 */
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    public class GeolocationData
    {
        [JsonProperty("latitude")]
        public string Latitude { get; set; }

        [JsonProperty("longitude")]
        public string Longitude { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
