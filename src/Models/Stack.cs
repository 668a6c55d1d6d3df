using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// An AI stack the chat can use, as listed for a workspace or by visibility.
    /// </summary>
    public class Stack
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
