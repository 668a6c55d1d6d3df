using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Claims read from the access token's JWT payload; the names follow the claim names. Realm is
    /// not a claim: Session.Create takes it from the last path segment of the issuer ("iss").
    /// </summary>
    public class Token
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("given_name")]
        public string GivenName { get; set; }

        [JsonProperty("family_name")]
        public string FamilyName { get; set; }

        [JsonProperty("preferred_username")]
        public string PreferredUsername { get; set; }

        [JsonProperty("realm")]
        public string Realm { get; set; }
    }
}
