/*
 * Declares the two chat action kinds, link and command, whose JSON form Newtonsoft.Json delegates
 * to EnumStringValueConverter.
 */
using WellaVik.Attributes;
using Newtonsoft.Json;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ChatActionType>))]
    public enum ChatActionType
    {
        [EnumValue("link", "Link")]
        Link = 0,
        [EnumValue("command", "Command")]
        Command = 1
    }
}
