#nullable enable
using System;
using System.IO;
using Newtonsoft.Json;

namespace Privobex;

public static partial class PrivobexLib
{
    public static partial class Util
    {
        /// <summary>
        /// Writes values as JavaScript object literals (JSON, except that a <see cref="JavaScriptLiteral"/> is written verbatim).
        /// </summary>
        public static class JavaScript
        {
            private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                Converters = { new LiteralConverter() },
                StringEscapeHandling = StringEscapeHandling.EscapeHtml
            });

            public static JavaScriptLiteral Literal(string code) => new(code);

            public static string ToJson(object? value)
            {
                using var writer = new StringWriter();
                WriteJson(writer, value);
                return writer.ToString();
            }
            public static void WriteJson(TextWriter writer, object? value)
            {
                ArgumentNullException.ThrowIfNull(writer);
                // CloseOutput = false leaves the caller's writer open; Flush pushes the buffered
                // text into it before returning.
                using var jsonWriter = new JsonTextWriter(writer) { CloseOutput = false };
                serializer.Serialize(jsonWriter, value);
                jsonWriter.Flush();
            }

            /// <summary>
            /// JavaScript code that is written as it is, e.g. a function expression.
            /// </summary>
            public sealed class JavaScriptLiteral
            {
                public JavaScriptLiteral(string code) => this.Code = code ?? throw new ArgumentNullException(nameof(code));

                public string Code { get; }

                public override string ToString() => this.Code;
            }

            private sealed class LiteralConverter : JsonConverter<JavaScriptLiteral>
            {
                /// <summary>
                /// This converter only writes, so reading JSON back into a literal is not
                /// supported.
                /// </summary>
                public override bool CanRead => false;

                public override void WriteJson(JsonWriter writer, JavaScriptLiteral? value, JsonSerializer serializer)
                {
                    if (value == null)
                        writer.WriteNull();
                    else
                        writer.WriteRawValue(value.Code);
                }
                public override JavaScriptLiteral ReadJson(JsonReader reader, Type objectType, JavaScriptLiteral? existingValue, bool hasExistingValue, JsonSerializer serializer) => throw new NotSupportedException();
            }
        }
    }
}
