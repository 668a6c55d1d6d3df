/*
 * Third-party login kinds SSO and IDP, with lower-case strings sso and idp and upper-case labels.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ThirdPartyLoginType>))]
    public enum ThirdPartyLoginType
    {
        [EnumValue("sso", "SSO")]
        SSO,
        [EnumValue("idp", "IDP")]
        IDP
    }
}
