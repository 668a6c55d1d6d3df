/*
 * Quick command return types Chat, ReplaceCode, BeforeCode and AfterCode, each tagged with an
 * upper snake_case EnumValue string and a spaced label; Chat is member zero and the default.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<QuickCommandsReturnType>))]
    public enum QuickCommandsReturnType
    {
        [EnumValue("CHAT", "Chat")]
        Chat,
        [EnumValue("REPLACE_CODE", "Replace Code")]
        ReplaceCode,
        [EnumValue("BEFORE_CODE", "Before Code")]
        BeforeCode,
        [EnumValue("AFTER_CODE", "After Code")]
        AfterCode
    }
}
