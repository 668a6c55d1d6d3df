/*
 * HTTP verbs; Newtonsoft's StringEnumConverter writes them as their member names, such as "GET".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        PATCH,
        DELETE
    }
}
