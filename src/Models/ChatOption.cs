using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// One choice of a select entry. Value is the chat message sent when the choice is picked,
    /// for example "/set stack 42".
    /// </summary>
    public class ChatOption
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

        public ChatOption()
        {
        }

        public ChatOption(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }
}
