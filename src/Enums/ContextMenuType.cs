/*
 * Declares context menu kinds plus a closed state, each member tagged with an EnumValue string and
 * label.
 */
using WellaVik.Attributes;
using WellaVik.Converters;
using Newtonsoft.Json;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ContextMenuType>))]
    public enum ContextMenuType
    {
        [EnumValue("workspace", "Workspace")]
        Workspace = 0,
        [EnumValue("stack", "Stack")]
        Stack = 1,
        /// <summary>
        /// Tagged with the abbreviated string ks, not the member name.
        /// </summary>
        [EnumValue("ks", "Knowledge Source")]
        KnowledgeSource = 2,
        [EnumValue("closed", "Closed")]
        Closed = 3
    }
}
