/*
 * Visibility levels Account, Personal, BuiltIn and Shared; BuiltIn uses the snake_case string
 * built_in, and Account is the default as member zero.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<VisibilityLevel>))]
    public enum VisibilityLevel
    {
        [EnumValue("account", "Account")]
        Account,
        [EnumValue("personal", "Personal")]
        Personal,
        [EnumValue("built_in", "Built")]
        BuiltIn,
        [EnumValue("shared", "Shared")]
        Shared
    }
}
