/*
 * Declares chat entry formats, each with an EnumValue string and label.
 */
using WellaVik.Attributes;
using WellaVik.Converters;
using Newtonsoft.Json;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ChatEntryType>))]
    public enum ChatEntryType
    {
        /// <summary>
        /// Its string is the short md, not the member name.
        /// </summary>
        [EnumValue("md", "Markdown")]
        Markdown = 0,
        [EnumValue("select", "Select")]
        Select = 1,
        [EnumValue("text", "Text")]
        Text = 2
    }
}
