using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// A reference to one item of a workspace's detail, as the page lists it.
    /// </summary>
    public class ContextDetailReference
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
