using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// The user's answer to a custom input; written as a bare JSON string.
    /// </summary>
    public class CustomInputAnswer : QuickCommandExecution
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
