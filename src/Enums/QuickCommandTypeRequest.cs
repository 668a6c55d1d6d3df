/*
 * Quick command type values; the member names IDE, REMOTE and BUILT_IN match their strings, while
 * their labels read IDE, Remote and Built-In.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<QuickCommandTypeRequest>))]
    public enum QuickCommandTypeRequest
    {
        [EnumValue("IDE", "IDE")]
        IDE,
        [EnumValue("REMOTE", "Remote")]
        REMOTE,
        [EnumValue("BUILT_IN", "Built-In")]
        BUILT_IN
    }
}
