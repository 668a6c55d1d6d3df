using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// A step of a quick command: a fetch the client makes itself, or an LLM call.
    /// </summary>
    public class QuickCommandStep : BaseQuickCommandStep
    {
        [JsonProperty("type")]
        public QuickCommandsStepType Type { get; set; }
    }
}
