/*
 * Quick command step kinds Fetch and Llm; the strings for Llm stay fully upper-case LLM despite
 * the member's casing.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<QuickCommandsStepType>))]
    public enum QuickCommandsStepType
    {
        [EnumValue("FETCH", "Fetch")]
        Fetch,
        [EnumValue("LLM", "LLM")]
        Llm
    }
}
