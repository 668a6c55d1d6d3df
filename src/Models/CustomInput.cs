using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// A value a quick command asks the user for before it runs. The answer is stored under Slug.
    /// </summary>
    public class CustomInput
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }
    }
}
