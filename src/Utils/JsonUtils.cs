/*
 * Wraps Newtonsoft.Json with shared settings. Every Serialize overload funnels into the
 * four-argument one, and both Deserialize overloads funnel into the two-argument one. Each call
 * builds a fresh converter list that starts with QuickCommandExecutionConverter and then appends
 * the caller's converters. Serialization can optionally drop null values and, through
 * OnlySetValuesContractResolver, drop any property equal to its type's default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using WellaVik.Converters;

namespace WellaVik.Utils
{
    public class OnlySetValuesContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);

            foreach (var property in properties)
                property.ShouldSerialize = (instance) =>
                {
                    var value = property.ValueProvider.GetValue(instance);

                    // For an int property the computed default is 0, so 0 is skipped. For an int?
                    // property Activator gives null, so 0 is still written and only null is
                    // skipped.
                    var defaultValue = property.PropertyType.IsValueType
                        ? Activator.CreateInstance(property.PropertyType)
                        : null;

                    // A value equal to its type's default (null, 0, false) counts as unset and is
                    // skipped.
                    return !Equals(value, defaultValue);
                };

            return properties;
        }
    }

    public static class JsonUtils
    {
        private static List<JsonConverter> GetBaseConverters()
        {
            return new List<JsonConverter>
            {
                new QuickCommandExecutionConverter()
            };
        }

        public static string Serialize<T>(T obj)
        {
            return Serialize(obj, new List<JsonConverter>());
        }

        public static string Serialize<T>(T obj, List<JsonConverter> converters)
        {
            return Serialize(obj, converters, false);
        }

        public static string Serialize<T>(T obj, bool ignoreNulls)
        {
            return Serialize(obj, new List<JsonConverter>(), ignoreNulls);
        }

        public static string Serialize<T>(T obj, List<JsonConverter> converters, bool ignoreNulls)
        {
            return Serialize(obj, converters, ignoreNulls, false);
        }

        public static string Serialize<T>(T obj, List<JsonConverter> converters, bool ignoreNulls, bool useOnlySetValues)
        {
            // The base converters come first in the list. For a type that both
            // QuickCommandExecutionConverter and a caller's converter can handle, Newtonsoft uses
            // the first converter whose CanConvert matches, which is the base one.
            var baseConverters = GetBaseConverters();

            baseConverters.AddRange(converters);

            // When useOnlySetValues is true, nulls are skipped whatever ignoreNulls says.
            // ignoreNulls on its own still writes 0 and false.
            return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
            {
                Converters = baseConverters,
                ContractResolver = useOnlySetValues ? new OnlySetValuesContractResolver() : new DefaultContractResolver(),
                NullValueHandling = ignoreNulls
                    ? NullValueHandling.Ignore
                    : NullValueHandling.Include
            });
        }

        public static T Deserialize<T>(string json)
        {
            return Deserialize<T>(json, new List<JsonConverter>());
        }

        public static T Deserialize<T>(string json, List<JsonConverter> converters)
        {
            try
            {
                var baseConverters = GetBaseConverters();

                baseConverters.AddRange(converters);

                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    Converters = baseConverters
                });
            }
            catch (Exception ex)
            {
                // The message is logged to the console, and the exception is then rethrown so
                // callers still see the failure.
                Console.WriteLine(ex.Message);
                throw ex;
            }
        }
    }
}
