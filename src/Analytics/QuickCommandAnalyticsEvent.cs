using Newtonsoft.Json;
using WellaVik.Enums;

namespace WellaVik.Analytics
{
    /// <summary>
    /// Outcome of one quick command run, attached to its analytics event. StatusExecution is 200
    /// for a success and 400 for a failure; DurationExecution is in milliseconds.
    /// </summary>
    public class QuickCommandAnalyticsEvent
    {
        [JsonProperty("type")]
        public QuickCommandTypeRequest Type { get; set; }

        [JsonProperty("durationExecution")]
        public int DurationExecution { get; set; }

        [JsonProperty("statusExecution")]
        public int StatusExecution { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }
    }
}
