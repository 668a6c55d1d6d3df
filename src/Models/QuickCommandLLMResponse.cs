using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// The answer of an LLM step; it derives from SimpleResponse so that the converter writes it
    /// as an answer, and adds the HTTP status of the step.
    /// </summary>
    public class QuickCommandLLMResponse : SimpleResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
