using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using WellaVik.Enums;

namespace WellaVik.Analytics
{
    /// <summary>
    /// One queued analytics event, one element of the body of POST v1/events. Data holds the
    /// event's own fields; CreatedAt is the UTC time the event happened, in ISO 8601.
    /// </summary>
    public class AnalyticsEvent
    {
        [JsonProperty("type")]
        public AnalyticsEventType Type { get; set; }

        [JsonProperty("createdAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("data")]
        public Dictionary<string, object> Data { get; set; }

        public AnalyticsEvent()
        {
        }

        /// <summary>
        /// Stamps the event with the current UTC time, so queued events keep their own time.
        /// </summary>
        public AnalyticsEvent(AnalyticsEventType type, Dictionary<string, object> data)
        {
            Type = type;
            Data = data ?? new Dictionary<string, object>();
            CreatedAt = DateTime.UtcNow.ToString("o");
        }
    }
}
