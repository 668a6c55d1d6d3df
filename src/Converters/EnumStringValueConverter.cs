/*
 * Converts enum values of T to and from JSON strings for Newtonsoft.Json, using an
 * EnumValueAttribute on each member when one is present. Writing emits the attribute's Value, or
 * the member name if there is no attribute. Reading accepts the attribute's Value, its Description
 * or the member name.
 */
using Newtonsoft.Json;
using WellaVik.Attributes;
using System;
using System.Reflection;

namespace WellaVik.Converters
{
    public class EnumStringValueConverter<T> : JsonConverter where T : struct, Enum
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var enumValue = (T)value;
            var stringValue = GetEnumStringValue(enumValue);
            writer.WriteValue(stringValue);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads as null and is never turned into an enum member.
            if (reader.Value == null)
                return null;

            var stringValue = reader.Value.ToString();
            return GetEnumFromStringValue(stringValue);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        private string GetEnumStringValue(T enumValue)
        {
            // Finds the enum field named after the value so that its attribute can be read.
            var memberInfo = enumValue.GetType().GetField(enumValue.ToString());
            var attribute = memberInfo.GetCustomAttribute<EnumValueAttribute>();
            return attribute == null ? enumValue.ToString() : attribute.Value;
        }

        private T? GetEnumFromStringValue(string stringValue)
        {
            // Fields are tried in declaration order, and the first field matching any of the three
            // forms wins.
            foreach (var field in typeof(T).GetFields())
            {
                var attribute = field.GetCustomAttribute<EnumValueAttribute>();
                if (attribute != null && attribute.Value == stringValue)
                {
                    return (T)field.GetValue(null);
                }
                if (attribute != null && attribute.Description == stringValue)
                {
                    return (T)field.GetValue(null);
                }
                if (field.Name == stringValue)
                {
                    return (T)field.GetValue(null);
                }
            }
            // An unmatched string gives null instead of an exception.
            return null;
        }
    }
}
