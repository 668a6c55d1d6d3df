/*
 * Visibility types Shared, Workspace, Personal, Account and All; their order differs from
 * VisibilityLevel, so Shared is 0 here but 3 there, and Account is 3 here but 0 there.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<VisibilityType>))]
    public enum VisibilityType
    {
        [EnumValue("shared", "Shared")]
        Shared,
        [EnumValue("workspace", "Workspace")]
        Workspace,
        [EnumValue("personal", "Personal")]
        Personal,
        [EnumValue("account", "Account")]
        Account,
        [EnumValue("all", "All")]
        All
    }
}
