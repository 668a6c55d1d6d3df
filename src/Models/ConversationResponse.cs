using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// A stored conversation as the server returns it; History is empty in list results and
    /// holds the messages when one conversation is fetched.
    /// </summary>
    public class ConversationResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        [JsonProperty("agentType")]
        public string AgentType { get; set; }

        [JsonProperty("history")]
        public List<object> History { get; set; }
    }
}
