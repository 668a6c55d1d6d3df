using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Whether a freemium account name and slug are still free.
    /// </summary>
    public class AccountAvailable
    {
        [JsonProperty("available")]
        public bool Available { get; set; }
    }
}
