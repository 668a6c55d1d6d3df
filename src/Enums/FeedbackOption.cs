/*
 * Like or dislike feedback choice; because Like is member zero, it is the value of any unset
 * FeedbackOption field.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using WellaVik.Converters;

namespace WellaVik.Enums
{
    [JsonConverter(typeof(EnumStringValueConverter<FeedbackOption>))]
    public enum FeedbackOption
    {
        [EnumValue("LIKE", "Like")]
        Like,
        [EnumValue("DISLIKE", "Dislike")]
        Dislike
    }
}
