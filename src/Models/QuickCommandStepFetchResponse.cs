using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// The HTTP request the server tells the client to make for a fetch step. Method is lower
    /// case, for example "get"; Data is the request body.
    /// </summary>
    public class QuickCommandStepFetchResponse
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
