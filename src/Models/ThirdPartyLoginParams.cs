using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// Parameters of the page's login call; the type travels as "sso" or "idp".
    /// </summary>
    public class ThirdPartyLoginParams
    {
        [JsonProperty("type")]
        public ThirdPartyLoginType? Type { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
