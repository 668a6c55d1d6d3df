/*
 * Single-member enum whose only value carries project_file, the same string as
 * ConversationSourceType.ProjectFile.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<ProjectFileSourceType>))]
    public enum ProjectFileSourceType
    {
        [EnumValue("project_file", "Project File")]
        ProjectFile
    }
}
