using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// One past conversation in the page's history list. UpdatedAt is the server's timestamp text.
    /// </summary>
    public class ChatHistory
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        [JsonProperty("agentType")]
        public string AgentType { get; set; }
    }
}
