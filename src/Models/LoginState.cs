using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// Progress of a sign-in as the page shows it; Error is set only with the error status.
    /// </summary>
    public class LoginState
    {
        [JsonProperty("status")]
        public LoginStatus Status { get; set; }

        [JsonProperty("initialEmail")]
        public string InitialEmail { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
