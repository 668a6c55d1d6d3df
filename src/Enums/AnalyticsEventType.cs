/*
 * Names the kinds of analytics events, each member tagged with a snake_case string and a readable
 * label through EnumValue; Newtonsoft.Json hands the type to EnumStringValueConverter whenever it
 * reads or writes it.
 */
using WellaVik.Attributes;
using WellaVik.Converters;
using Newtonsoft.Json;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<AnalyticsEventType>))]
    public enum AnalyticsEventType
    {
        [EnumValue("code_copied", "Code Copied")]
        CodeCopied = 0,
        [EnumValue("code_injected", "Code Injected")]
        CodeInjected = 1,
        [EnumValue("custom_quick_command_execution", "Custom Quick Command Execution")]
        CustomQuickCommandExecution = 2,
        [EnumValue("user_feedback_provided", "User Feedback Provided")]
        UserFeedbackProvided = 3,
        [EnumValue("copied_all", "Copied All")]
        CopiedAll = 4
    }
}
