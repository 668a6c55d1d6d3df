using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// A knowledge source an answer drew on, as the page reports it with copied or inserted code.
    /// </summary>
    public class KnowledgeSource
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
