/*
 * View status Unauthenticated or Authenticated; Unauthenticated is member zero, so an unset
 * ViewStatus field starts unauthenticated.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ViewStatus>))]
    public enum ViewStatus
    {
        [EnumValue("unauthenticated", "Unauthenticated")]
        Unauthenticated,
        [EnumValue("authenticated", "Authenticated")]
        Authenticated
    }
}
