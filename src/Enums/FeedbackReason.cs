/*
 * Reasons given with feedback; the knowledge_source string also appears on
 * ConversationSourceType.KnowledgeSource, so both enums share that text.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<FeedbackReason>))]
    public enum FeedbackReason
    {
        [EnumValue("knowledge_source", "Knowledge Source")]
        KnowledgeSource,
        [EnumValue("wrong_answer", "Wrong Answer")]
        WrongAnswer,
        [EnumValue("others", "Others")]
        Others
    }
}
