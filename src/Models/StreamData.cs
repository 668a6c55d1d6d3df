/*
 * StreamData holds one streamed answer as read from JSON, whose message id uses the snake_case
 * name message_id. StreamMessage carries one chunk of content with a key and a completion flag.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    public class StreamData
    {
        [JsonProperty("message_id")]
        public string MessageId { get; set; }

        [JsonProperty("answer")]
        public string Answer { get; set; }

        [JsonProperty("sources")]
        public List<object> Sources { get; set; }

        public StreamData()
        {
        }
    }


    public class StreamMessage
    {
        public string Content { get; set; }
        public string Key { get; set; }
        public bool? Completed { get; set; }

        public StreamMessage(string content, string key, bool? complete)
        {
            this.Content = content;
            this.Key = key;
            this.Completed = complete;
        }

        /// <summary>
        /// Defaults Completed to false.
        /// </summary>
        public StreamMessage(string content, string key) : this(content, key, false)
        { }

        /// <summary>
        /// Carries only the completion flag, with null content and key.
        /// </summary>
        public StreamMessage(bool complete) : this(null, null, complete)
        { }
    }
}
