using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// A quick command asking its custom inputs one by one. Current is the index of the input
    /// being asked; Answers maps each answered input's slug to its answer.
    /// </summary>
    public class QuickCommandFlow
    {
        [JsonProperty("commandSlug")]
        public string CommandSlug { get; set; }

        [JsonProperty("customInputs")]
        public List<CustomInput> CustomInputs { get; set; }

        [JsonProperty("current")]
        public int Current { get; set; }

        [JsonProperty("answers")]
        public Dictionary<string, QuickCommandExecution> Answers { get; set; }
    }
}
