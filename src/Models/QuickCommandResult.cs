using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// The final, formatted result of a quick command.
    /// </summary>
    public class QuickCommandResult
    {
        [JsonProperty("result")]
        public string Result { get; set; }
    }
}
