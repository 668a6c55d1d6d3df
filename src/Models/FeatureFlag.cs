using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// A server feature flag, named by its domain and action, for example "project-indexing" and
    /// "full-mode".
    /// </summary>
    public class FeatureFlag
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }
    }
}
