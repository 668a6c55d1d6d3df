/*
 * Message kinds whose EnumValue strings repeat the member names exactly; renaming a member leaves
 * its attribute string unchanged.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<MessageType>))]
    public enum MessageType
    {
        [EnumValue("Bridge", "Bridge")]
        Bridge,
        [EnumValue("GetState", "GetState")]
        GetState,
        [EnumValue("SetState", "SetState")]
        SetState,
        [EnumValue("Stream", "Stream")]
        Stream
    }
}
