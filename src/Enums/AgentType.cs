using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    /// <summary>
    /// Author of a chat entry. Assistant is the default for answers; System marks entries the
    /// extension adds itself, such as the echoed code selection.
    /// </summary>
    [JsonConverter(typeof(EnumStringValueConverter<AgentType>))]
    public enum AgentType
    {
        [EnumValue("user", "User")]
        User,
        [EnumValue("system", "System")]
        System,
        [EnumValue("assistant", "Assistant")]
        Assistant
    }
}
