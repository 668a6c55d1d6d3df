/*
 * Login states with lower-case EnumValue strings; Initial is member zero, so a freshly created
 * LoginStatus field reads Initial.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<LoginStatus>))]
    public enum LoginStatus
    {
        [EnumValue("initial", "Initial")]
        Initial,
        [EnumValue("loading", "Loading")]
        Loading,
        [EnumValue("browser", "Browser")]
        Browser,
        [EnumValue("error", "Error")]
        Error,
    }
}
