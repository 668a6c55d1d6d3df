/*
 * Single-value enum holding ai_stack, matching ConversationSourceType.AiStack, though here the
 * member is spelled AIStack.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;
using System.Collections.Generic;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<SourceStackAIType>))]
    public enum SourceStackAIType
    {
        [EnumValue("ai_stack", "AI Stack")]
        AIStack
    }
}
