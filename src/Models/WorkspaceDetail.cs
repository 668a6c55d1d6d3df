/*
 * Holds the JSON fields of a workspace detail entry, identified by its slug, with its type and
 * visibility level kept as plain strings.
 */
using Newtonsoft.Json;

namespace WellaVik.Models
{
    public class WorkspaceDetail
    {
        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("visibilityLevel")]
        public string VisibilityLevel { get; set; }

        [JsonProperty("creator")]
        public string Creator { get; set; }
    }

}
