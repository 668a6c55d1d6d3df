using Newtonsoft.Json;
using System.Collections.Generic;
using WellaVik.Enums;
using WellaVik.Utils;

namespace WellaVik.Models
{
    /// <summary>
    /// One message of a chat tab. Type tells the page how to show Content: markdown, plain text,
    /// or a title above Options to pick from. Each factory gives the entry a new ULID unless an id
    /// is passed.
    /// </summary>
    public class ChatEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public ChatEntryType Type { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("agent")]
        public AgentType Agent { get; set; }

        [JsonProperty("agentId")]
        public string AgentId { get; set; }

        [JsonProperty("customInput")]
        public CustomInput CustomInput { get; set; }

        [JsonProperty("options")]
        public List<ChatOption> Options { get; set; }

        /// <summary>
        /// Used by Json.NET when the view state is read back from the page.
        /// </summary>
        public ChatEntry()
        {
        }

        private ChatEntry(ChatEntryType type, string content, AgentType agent)
        {
            Id = ULID.New();
            Type = type;
            Content = content;
            Agent = agent;
        }

        public static ChatEntry CreateMarkdownEntry(string content)
        {
            return CreateMarkdownEntry(content, AgentType.Assistant);
        }

        public static ChatEntry CreateMarkdownEntry(string content, AgentType agent)
        {
            return new ChatEntry(ChatEntryType.Markdown, content, agent);
        }

        /// <summary>
        /// The placeholder of a streamed answer: id is the stream id that the streamed chunks
        /// target, and agentId the agent that answers.
        /// </summary>
        public static ChatEntry CreateMarkdownEntry(string content, string id, string agentId)
        {
            return new ChatEntry(ChatEntryType.Markdown, content, AgentType.Assistant)
            {
                Id = id,
                AgentId = agentId
            };
        }

        /// <summary>
        /// An assistant entry that asks for one custom input; the page shows its question after
        /// the content. A null customInput gives a plain markdown entry.
        /// </summary>
        public static ChatEntry CreateMarkdownEntry(string content, CustomInput customInput)
        {
            return new ChatEntry(ChatEntryType.Markdown, content, AgentType.Assistant)
            {
                CustomInput = customInput
            };
        }

        public static ChatEntry CreateTextEntry(string text)
        {
            return new ChatEntry(ChatEntryType.Text, text, AgentType.Assistant);
        }

        /// <summary>
        /// Content holds the title; picking an option sends its value as a chat message.
        /// </summary>
        public static ChatEntry CreateSelectEntry(string title, List<ChatOption> options)
        {
            return new ChatEntry(ChatEntryType.Select, title, AgentType.Assistant)
            {
                Options = options
            };
        }
    }
}
