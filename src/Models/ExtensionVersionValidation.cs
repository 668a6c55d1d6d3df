using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Result of the version check sent to the page.
    /// </summary>
    public class ExtensionVersionValidation
    {
        [JsonProperty("isOutdated")]
        public bool IsOutdated { get; set; }

        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("updateAvailable")]
        public bool UpdateAvailable { get; set; }
    }
}
