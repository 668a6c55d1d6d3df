using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// An agent the chat can use. VisibilityLevel is upper case, for example "BUILT_IN".
    /// </summary>
    public class AgentResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("visibilityLevel")]
        public string VisibilityLevel { get; set; }
    }
}
