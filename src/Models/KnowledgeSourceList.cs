using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// One knowledge source as the server lists it (an element of the list, despite the name).
    /// </summary>
    public class KnowledgeSourceList
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
