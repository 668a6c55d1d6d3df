/*
 * Holds per-project state serialized with Newtonsoft.Json under camelCase names: the selected
 * workspace, stack, conversation and agent, the project id, and a map from indexed file entries to
 * long values.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    public class ProjectStateData
    {
        [JsonProperty("workspaceId")]
        public string WorkspaceId { get; set; }

        [JsonProperty("stackId")]
        public string StackId { get; set; }

        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        [JsonProperty("knowledgeSources")]
        public List<string> KnowledgeSources { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays distinct from false.
        /// </summary>
        [JsonProperty("agentBuiltIn")]
        public bool? AgentBuiltIn { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("indexedFiles")]
        public Dictionary<string, long> IndexedFiles { get; set; }

        [JsonProperty("lastFullProjectIndexed")]
        public string LastFullProjectIndexed { get; set; }
    }
}
