using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// A notification with one action: a link to open or a chat command to run, named by Value.
    /// </summary>
    public class ChatAction
    {
        [JsonProperty("type")]
        public ChatActionType Type { get; set; }

        [JsonProperty("appearance")]
        public ChatActionAppearance Appearance { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
