/*
 * Marks whether a conversation history entry came from the AI or the user, and is serialized
 * through EnumStringValueConverter.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ConversationHistoryAgentEnum>))]
    public enum ConversationHistoryAgentEnum
    {
        [EnumValue("AI", "AI")]
        AI,
        [EnumValue("USER", "User")]
        User
    }
}
