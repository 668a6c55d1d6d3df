/*
 * Kinds of conversation source; its snake_case strings are the same ones carried by
 * SourceStackAIType, SourceKnowledgeSourceType and ProjectFileSourceType, which each hold one of
 * these kinds.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;
using System.Collections.Generic;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ConversationSourceType>))]
    public enum ConversationSourceType
    {
        [EnumValue("ai_stack", "AI Stack")]
        AiStack,
        [EnumValue("knowledge_source", "Knowledge Source")]
        KnowledgeSource,
        [EnumValue("project_file", "Project File")]
        ProjectFile
    }
}
