/*
 * Lists primary and secondary chat action appearances, each with a lowercase string and label from
 * EnumValue.
 */
using WellaVik.Attributes;
using WellaVik.Converters;
using Newtonsoft.Json;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ChatActionAppearance>))]
    public enum ChatActionAppearance
    {
        [EnumValue("primary", "Primary")]
        Primary = 0,
        [EnumValue("secondary", "Secondary")]
        Secondary = 1,
    }
}
