using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// What every quick command step has: the slug its result is stored under.
    /// </summary>
    public class BaseQuickCommandStep
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }
    }
}
