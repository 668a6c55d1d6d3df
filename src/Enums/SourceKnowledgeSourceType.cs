/*
 * Single-value enum holding knowledge_source, the same string ConversationSourceType and
 * FeedbackReason give their KnowledgeSource members.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<SourceKnowledgeSourceType>))]
    public enum SourceKnowledgeSourceType
    {
        [EnumValue("knowledge_source", "Knowledge Source")]
        KnowledgeSource
    }
}
