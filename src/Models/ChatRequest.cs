using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Body of a chat message: the prompt, with any selected code already appended, and its
    /// context.
    /// </summary>
    public class ChatRequest
    {
        [JsonProperty("prompt")]
        public string Prompt { get; set; }

        [JsonProperty("context")]
        public ConversationContext Context { get; set; }

        public ChatRequest(string prompt, ConversationContext context)
        {
            Prompt = prompt;
            Context = context;
        }
    }
}
