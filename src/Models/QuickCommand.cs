using Newtonsoft.Json;
using System.Collections.Generic;
using WellaVik.Enums;

namespace WellaVik.Models
{
    /// <summary>
    /// A quick command as the server describes it: its steps run in order, after its custom
    /// inputs have been answered. ReturnType says where the result goes; null means the chat.
    /// </summary>
    public class QuickCommand
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("creator")]
        public string Creator { get; set; }

        [JsonProperty("type")]
        public QuickCommandTypeRequest Type { get; set; }

        [JsonProperty("useSelectedCode")]
        public bool? UseSelectedCode { get; set; }

        [JsonProperty("returnType")]
        public QuickCommandsReturnType? ReturnType { get; set; }

        [JsonProperty("steps")]
        public List<QuickCommandStep> Steps { get; set; }

        [JsonProperty("customInputs")]
        public List<CustomInput> CustomInputs { get; set; }
    }
}
