using System;
using System.Reflection;
using WellaVik.Attributes;

namespace WellaVik.Utils
{
    public static class EnumUtils
    {
        /// <summary>
        /// Matching order per field is attribute Value, then attribute Description, then field
        /// name; the first field that matches wins. Comparison is case-sensitive. No match gives
        /// null, so callers fall back with ??.
        /// </summary>
        public static T? ParseFromString<T>(this string value) where T : struct, Enum
        {
            foreach (var field in typeof(T).GetFields())
            {
                var attribute = field.GetCustomAttribute<EnumValueAttribute>();
                if (attribute != null && attribute.Value == value)
                    return (T) field.GetValue(null);

                if (attribute != null && attribute.Description == value)
                    return (T) field.GetValue(null);

                if (field.Name == value)
                    return (T) field.GetValue(null);
            }

            return null;
        }

        public static string ParseToString<T>(this T value) where T : struct, Enum
        {
            // A value that is a combination of flags, or undefined, has no matching field.
            // GetField then returns null and this line throws.
            var attribute = value.GetType().GetField(value.ToString()).GetCustomAttribute<EnumValueAttribute>();

            if (attribute == null)
                return value.ToString();

            return attribute.Value;
        }
    }
}
