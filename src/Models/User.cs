using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// The signed-in user as the page shows it; Type is how they signed in ("sso" or "idp").
    /// </summary>
    public class User
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public ThirdPartyLoginType? Type { get; set; }
    }
}
