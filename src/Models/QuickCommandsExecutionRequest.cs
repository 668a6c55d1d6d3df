using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// Body sent to run or format a quick command step: the selected code, the conversation
    /// context and the results so far, keyed by slug.
    /// </summary>
    public class QuickCommandsExecutionRequest
    {
        [JsonProperty("codeSelection")]
        public string CodeSelection { get; set; }

        [JsonProperty("context")]
        public ConversationContext Context { get; set; }

        [JsonProperty("slugsExecutions")]
        public Dictionary<string, QuickCommandExecution> SlugsExecutions { get; set; }
    }
}
