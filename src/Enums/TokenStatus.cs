/*
 * Token states Finalized and Pending; Finalized, not Pending, is member zero and so the default
 * value.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<TokenStatus>))]
    public enum TokenStatus
    {
        [EnumValue("FINALIZED", "Finalized")]
        Finalized,
        [EnumValue("PENDING", "Pending")]
        Pending
    }
}
