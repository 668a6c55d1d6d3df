/*
 * Describes a workspace as read from or written to JSON, including its owning account, the teams
 * it lists and its creator.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    public class Workspace
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        /// <summary>
        /// Nullable, so a missing field stays null instead of becoming false.
        /// </summary>
        [JsonProperty("manageRuntime")]
        public bool? ManageRuntime { get; set; }

        [JsonProperty("accountId")]
        public string AccountId { get; set; }

        [JsonProperty("teams")]
        public List<string> Teams { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }
    }
}
