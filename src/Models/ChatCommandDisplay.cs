using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// A chat command as the page lists it for completion, for example "/help".
    /// </summary>
    public class ChatCommandDisplay
    {
        [JsonProperty("command")]
        public string Command { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        public ChatCommandDisplay()
        {
        }

        public ChatCommandDisplay(string command, string description)
        {
            Command = command;
            Description = description;
        }
    }
}
