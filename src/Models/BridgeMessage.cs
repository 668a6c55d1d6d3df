using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// A message to the page. For a stream chunk, Id is the target entry's id, Content the text
    /// to append, Error a failure text and Complete marks the end. T names the kind of payload a
    /// message is sent for; no member carries it.
    /// </summary>
    public class BridgeMessage<T>
    {
        [JsonProperty("type")]
        public MessageType Type { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("complete")]
        public bool? Complete { get; set; }
    }
}
