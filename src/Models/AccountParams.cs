using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Name and slug of a freemium account, checked for availability and then created.
    /// </summary>
    public class AccountParams
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }
    }
}
