using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// One chat tab of the page. QuickCommandFlow is set while a quick command is collecting its
    /// custom inputs in this tab.
    /// </summary>
    public class ChatWorkspace
    {
        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        [JsonProperty("chat")]
        public List<ChatEntry> Chat { get; set; }

        [JsonProperty("loading")]
        public bool? Loading { get; set; }

        [JsonProperty("quickCommandFlow")]
        public QuickCommandFlow QuickCommandFlow { get; set; }
    }
}
