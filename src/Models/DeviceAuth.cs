using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Device authorization response of the identity server, with its snake_case keys. ExpiresIn
    /// and Interval are in seconds.
    /// </summary>
    public class DeviceAuth
    {
        [JsonProperty("device_code")]
        public string DeviceCode { get; set; }

        [JsonProperty("user_code")]
        public string UserCode { get; set; }

        [JsonProperty("verification_uri")]
        public string VerificationUri { get; set; }

        [JsonProperty("verification_uri_complete")]
        public string VerificationUriComplete { get; set; }

        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }

        [JsonProperty("interval")]
        public int Interval { get; set; }
    }
}
