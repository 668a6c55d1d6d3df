/*
 * Toast severity levels Info, Warning and Error with lower-case strings; Info is member zero and
 * therefore the default.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ToastLevel>))]
    public enum ToastLevel
    {
        [EnumValue("info", "Info")]
        Info,
        [EnumValue("warning", "Warning")]
        Warning,
        [EnumValue("error", "Error")]
        Error
    }
}
