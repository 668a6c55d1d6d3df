/*
 * Reads and writes the polymorphic QuickCommandExecution results for Newtonsoft.Json. On reading,
 * a bare string becomes a CustomInputAnswer. A JSON object is sorted by the marker properties it
 * carries into a fetch response, a simple response or a custom input answer. Writing mirrors this:
 * a CustomInputAnswer becomes a bare string, and the two response kinds become objects with fixed
 * property names. Failures in either direction are printed to the console and rethrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WellaVik.Models;
using System;

namespace WellaVik.Converters
{
    public class QuickCommandExecutionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(QuickCommandExecution).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A value already in place is kept, and the incoming value is skipped.
            if (existingValue != null)
            {
                reader.Skip();
                return existingValue;
            }

            try
            {

                // A bare string is the short form of a custom input answer, so the whole token
                // becomes its Value.
                if(reader.TokenType == JsonToken.String)
                {
                    return new CustomInputAnswer
                    {
                        Value = reader.Value.ToString()
                    };
                }

                // The object is buffered so its properties can be probed before a type is chosen.
                // Populate then fills the chosen instance from a new reader over that buffer.
                var jsonObject = JObject.Load(reader);


                // The order of the checks decides ties: an object with both headers and answer
                // becomes a fetch response. For example, {"status":200} on its own is enough to
                // pick QuickCommandFetchResponse.
                if (jsonObject["headers"] != null || jsonObject["data"] != null || jsonObject["status"] != null)
                {
                    // FetchResponse
                    var fetchResponse = new QuickCommandFetchResponse();
                    serializer.Populate(jsonObject.CreateReader(), fetchResponse);
                    return fetchResponse;
                }

                if (jsonObject["answer"] != null || jsonObject["prompt_tokens"] != null || jsonObject["completion_tokens"] != null)
                {
                    // SimpleResponse
                    var simpleResponse = new SimpleResponse();
                    serializer.Populate(jsonObject.CreateReader(), simpleResponse);
                    return simpleResponse;
                }

                // Only objects carrying none of the fetch or simple-response markers get this far.
                if (jsonObject["value"] != null)
                {
                    // CustomInputAnswer
                    var customInputAnswer = new CustomInputAnswer();
                    serializer.Populate(jsonObject.CreateReader(), customInputAnswer);
                    return customInputAnswer;
                }

                // An object with no known marker fails here, and the catch below wraps the error
                // again.
                throw new JsonSerializationException("Unknown JSON structure for QuickCommandExecution.");
            }
            catch (Exception ex)
            {
                // Every failure, including the unknown-structure one, is printed and then rethrown
                // as a JsonSerializationException that wraps the original exception.
                Console.WriteLine($"Error deserializing QuickCommandExecution: {ex.Message}");
                throw new JsonSerializationException("Error deserializing QuickCommandExecution", ex);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            try
            {
                if (value is QuickCommandExecution execution)
                {
                    if (execution is CustomInputAnswer customInputAnswer)
                    {
                        // Written as a bare string so that it reads back through the string branch
                        // of ReadJson.
                        writer.WriteValue(customInputAnswer.Value);
                        return;
                    }

                    if (execution is SimpleResponse simpleResponse)
                    {
                        // answer, prompt_tokens and completion_tokens are always written, so the
                        // object reads back as a SimpleResponse. total_cost is written but is not
                        // one of the markers ReadJson tests.
                        writer.WriteStartObject();
                        writer.WritePropertyName("answer");
                        writer.WriteValue(simpleResponse.Answer);
                        writer.WritePropertyName("prompt_tokens");
                        writer.WriteValue(simpleResponse.PromptTokens);
                        writer.WritePropertyName("completion_tokens");
                        writer.WriteValue(simpleResponse.CompletionTokens);
                        writer.WritePropertyName("total_cost");
                        writer.WriteValue(simpleResponse.TotalCost);
                        writer.WriteEndObject();
                        return;
                    }

                    if (execution is QuickCommandFetchResponse fetchResponse)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("headers");
                        // Headers go through the serializer so their nested structure is kept,
                        // while data and status are written with WriteValue.
                        serializer.Serialize(writer, fetchResponse.Headers);
                        writer.WritePropertyName("data");
                        writer.WriteValue(fetchResponse.Data);
                        writer.WritePropertyName("status");
                        writer.WriteValue(fetchResponse.Status);
                        writer.WriteEndObject();
                        return;
                    }

                    // Any other QuickCommandExecution subtype writes nothing.
                    return;
                }

                // Default serialization for unknown types
                serializer.Serialize(writer, value);
            }
            catch (Exception ex)
            {
                // The message is printed and the same exception is rethrown to the caller.
                Console.WriteLine(ex.Message);
                throw ex;
            }

        }
    }
}
