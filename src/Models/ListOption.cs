using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// An entry of one of the page's pick lists (workspaces, stacks, knowledge sources, agents).
    /// </summary>
    public class ListOption
    {
        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
