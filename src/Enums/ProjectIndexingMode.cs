/*
 * Indexing scope choices Relevant, Full or None; Relevant is member zero, so an unset
 * ProjectIndexingMode means Relevant, not None.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ProjectIndexingMode>))]
    public enum ProjectIndexingMode
    {
        [EnumValue("Relevant", "Relevant")]
        Relevant,
        [EnumValue("Full", "Full")]
        Full,
        [EnumValue("None", "None")]
        None
    }
}
