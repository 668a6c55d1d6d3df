using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// Body of a built-in action on the selected code; Action travels as e.g. "EXPLAIN_MY_CODE".
    /// </summary>
    public class QuickAction
    {
        [JsonProperty("action")]
        public QuickCommandActionType Action { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("context")]
        public ConversationContext Context { get; set; }
    }
}
