using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// A quick command run: which command, the selected code and the custom-input answers, on
    /// top of the conversation context.
    /// </summary>
    public class QuickCommandInput : ConversationContext
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("customInputs")]
        public Dictionary<string, QuickCommandExecution> CustomInputs { get; set; }
    }
}
