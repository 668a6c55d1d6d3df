/*
 * Carries the context of a request as a plain bag of settable properties, each read from and
 * written to JSON under the camel-case name in its JsonProperty attribute. Renaming a C# property
 * therefore leaves the wire format unchanged, while editing an attribute string changes it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// Where a request comes from: the chosen workspace, stack, agent and knowledge sources, the
    /// conversation, and the IDE and extension versions.
    /// </summary>
    public class ConversationContext
    {
        [JsonProperty("workspaceId")]
        public string WorkspaceId { get; set; }

        [JsonProperty("conversationId")]
        public string ConversationId { get; set; }

        [JsonProperty("stackId")]
        public string StackId { get; set; }

        [JsonProperty("projectId")]
        public string ProjectId { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        /// <summary>
        /// A payload without this key leaves the value false, so a missing flag reads the same as
        /// an agent that is not built in.
        /// </summary>
        [JsonProperty("agentBuiltIn")]
        public bool AgentBuiltIn { get; set; }

        /// <summary>
        /// This stays null, not an empty list, when the JSON has no knowledgeSources key, so
        /// readers must check for null before enumerating.
        /// </summary>
        [JsonProperty("knowledgeSources")]
        public List<string> KnowledgeSources { get; set; }

        [JsonProperty("language")]
        public string Language { get; set; }

        [JsonProperty("lanviFenAiVersion")]
        public string LanviFenAiVersion { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }

        [JsonProperty("os")]
        public string Os { get; set; }
    }
}
