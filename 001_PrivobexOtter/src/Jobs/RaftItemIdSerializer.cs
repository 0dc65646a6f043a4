/*
 * Converts RaftItemId values to and from their string form for both Json.NET and the XML
 * persistence layer, so one converter serves JSON and persisted XML properties alike.
 */
using System;
using System.Xml.Linq;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Jobs
{
    internal sealed class RaftItemIdSerializer : JsonConverter, ICustomPersistentSerializer
    {
        /// <summary>
        /// Accepts any type: it applies only where it is attached, and it casts the value to
        /// RaftItemId when writing.
        /// </summary>
        public override bool CanConvert(Type objectType) => true;
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null reads as a null identifier. Any other non-string token throws, and
            // strings go through RaftItemId.TryParse.
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType != JsonToken.String)
                throw new InvalidOperationException($"Expected token {JsonToken.String}");

            return RaftItemId.TryParse((string)reader.Value);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((RaftItemId)value).ToString());
        }

        object ICustomPersistentSerializer.Deserialize(XElement element)
        {
            // The element's text content is parsed the same way as a JSON string.
            return RaftItemId.TryParse(element.Value);
        }
        object ICustomPersistentSerializer.Serialize(object instance)
        {
            return ((RaftItemId)instance).ToString();
        }
    }
}
