using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// The HTTP response of a fetch step: status code, body text and response headers.
    /// </summary>
    public class QuickCommandFetchResponse : QuickCommandExecution
    {
        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
