/*
 * Quick command actions, each paired with an upper snake_case string and a sentence-case label;
 * reordering members changes their underlying integers, which matters wherever these values are
 * stored or compared as numbers.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<QuickCommandActionType>))]
    public enum QuickCommandActionType
    {
        [EnumValue("EXPLAIN_MY_CODE", "Explain my code")]
        ExplainMyCode,
        [EnumValue("DOCUMENT_MY_CODE", "Document my code")]
        DocumentMyCode,
        [EnumValue("GENERATE_UNIT_TEST", "Generate unit test")]
        GenerateUnitTest,
        [EnumValue("BUG_FINDER", "Bug finder")]
        BugFinder,
        [EnumValue("REFACTOR_MY_CODE", "Refactor my code")]
        RefactorMyCode
    }
}
