using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Sign-in data of the account an e-mail belongs to. A migrated account signs in against
    /// IamTenant instead of Tenant.
    /// </summary>
    public class ThirdPartyAuth
    {
        [JsonProperty("tenant")]
        public string Tenant { get; set; }

        [JsonProperty("iamTenant")]
        public string IamTenant { get; set; }

        [JsonProperty("isIamMigrated")]
        public bool? IsIamMigrated { get; set; }
    }
}
