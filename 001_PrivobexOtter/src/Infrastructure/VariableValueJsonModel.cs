/*
 * Holds a variable's unprocessed text and sensitive flag, with two JSON forms. One form is a bare
 * string and the other is an object with "value" and an optional "sensitive" property. The
 * System.Text.Json converter reads both forms but writes the object form only for sensitive
 * values. The Newtonsoft converter sends all reading and writing through that converter as JSON
 * text, so both libraries read and write the same forms. TypeCode comes from the stored row type
 * or, failing that, from the value's leading characters.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Variables;

namespace Privobex.Otter.Infrastructure;

#nullable enable

[JsonConverter(typeof(Converter))]
[Newtonsoft.Json.JsonConverter(typeof(NewtonsoftConverter))]
public sealed class VariableValueJsonModel : IEquatable<VariableValueJsonModel>
{
    /// <summary>
    /// Only the row constructor sets this field. Values read from JSON keep it null, so their
    /// TypeCode is worked out from Value.
    /// </summary>
    private readonly string? typeCode;

    public VariableValueJsonModel()
    {
    }
    public VariableValueJsonModel(Data.Tables.Variables variable)
    {
        // Value holds the row variable's unprocessed text, taken through OtterVariable.
        this.Value = new OtterVariable(variable).UnprocessedValue;
        this.Sensitive = variable.Sensitive_Indicator;
        this.typeCode = variable.ValueType_Code;
    }

    public string Value { get; set; } = null!;
    public string TypeCode
    {
        get
        {
            // Without a stored code, the prefix decides the type: "@(a, b)" gives "V", "%(k: v)"
            // gives "M" and "abc" gives "S".
            return this.typeCode ?? (this.Value.StartsWith("@(") ? "V" : this.Value.StartsWith("%(") ? "M" : "S");
        }
    }
    public bool Sensitive { get; set; }

    public sealed class Converter : JsonConverter<VariableValueJsonModel>
    {
        public override VariableValueJsonModel? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var value = new VariableValueJsonModel();
            if (reader.TokenType == JsonTokenType.String)
            {
                // A bare string becomes a value with Sensitive false.
                value.Value = reader.GetString()!;
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                // An empty object such as {} has no property name after the start and is rejected
                // here.
                if (!reader.Read() || reader.TokenType != JsonTokenType.PropertyName)
                    throw new InvalidDataException("Expected string or object for variable value.");

                bool valueSpecified = false;
                bool sensitiveSpecified = false;

                // At the top of each pass the reader sits on a property name. Each property may
                // appear once, and any other name throws.
                while (reader.TokenType != JsonTokenType.EndObject)
                {
                    var propertyName = reader.GetString();

                    if (propertyName == "value")
                    {
                        if (valueSpecified)
                            throw new InvalidDataException("Property \"value\" was specified more than once.");
                        reader.Read();
                        // A "value" that is not a string, such as null or a number, becomes an
                        // empty string.
                        value.Value = reader.TokenType == JsonTokenType.String ? reader.GetString()! : string.Empty;
                        valueSpecified = true;
                    }
                    else if (propertyName == "sensitive")
                    {
                        if (sensitiveSpecified)
                            throw new InvalidDataException("Property \"sensitive\" was specified more than once.");
                        reader.Read();
                        // GetBoolean throws unless the token is true or false.
                        value.Sensitive = reader.GetBoolean();
                        sensitiveSpecified = true;
                    }
                    else
                    {
                        throw new InvalidDataException($"Property \"{propertyName}\" was not expected.");
                    }

                    // Moves to the next property name or to the closing brace that ends the loop.
                    reader.Read();
                }

                // An object with only {"sensitive": true} is rejected, because every variable
                // needs a value.
                if (!valueSpecified)
                    throw new InvalidDataException("Missing \"value\" property.");
            }
            else
            {
                throw new InvalidDataException("Expected either a string or an object for variable value.");
            }

            return value;
        }
        public override void Write(Utf8JsonWriter writer, VariableValueJsonModel? value, JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
            }
            else if (value.Sensitive)
            {
                // The object form is written only for sensitive values, so reading it back
                // restores Sensitive as true. A non-sensitive value is written as a bare string
                // and reads back with Sensitive false.
                writer.WriteStartObject();
                writer.WritePropertyName("value");
                writer.WriteStringValue(value.Value ?? string.Empty);
                writer.WritePropertyName("sensitive");
                writer.WriteBooleanValue(value.Sensitive);
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteStringValue(value.Value ?? string.Empty);
            }
        }
    }

    /// <summary>
    /// The same forms through Newtonsoft.Json, read and written by <see cref="Converter"/>.
    /// </summary>
    public sealed class NewtonsoftConverter : Newtonsoft.Json.JsonConverter<VariableValueJsonModel>
    {
        /// <summary>
        /// Relaxed escaping keeps characters such as '&lt;' or '+' unescaped in the raw text handed
        /// to Newtonsoft.
        /// </summary>
        private static readonly JsonSerializerOptions options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public override VariableValueJsonModel? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, VariableValueJsonModel? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var token = Newtonsoft.Json.Linq.JToken.Load(reader);
            // A JSON null token gives null. Any other token is turned into compact text and read
            // again by System.Text.Json, which applies Converter through the class attribute.
            return token.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : JsonSerializer.Deserialize<VariableValueJsonModel>(token.ToString(Newtonsoft.Json.Formatting.None));
        }
        /// <summary>
        /// The value is written as raw JSON produced by System.Text.Json, so Newtonsoft output
        /// takes the same string or object form.
        /// </summary>
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, VariableValueJsonModel? value, Newtonsoft.Json.JsonSerializer serializer) => writer.WriteRawValue(JsonSerializer.Serialize(value, options));
    }

    /// <summary>
    /// Two nulls are equal; a null and a non-null value are not.
    /// </summary>
    public static bool Equals(VariableValueJsonModel? variable1, VariableValueJsonModel? variable2)
        => ReferenceEquals(variable1, variable2) || (variable1 is not null && variable2 is not null && variable1.Value == variable2.Value && variable1.Sensitive == variable2.Sensitive);
    public bool Equals(VariableValueJsonModel? other) => Equals(this, other);
    public override bool Equals(object? obj) => this.Equals(obj as VariableValueJsonModel);
    /// <summary>
    /// Equal values always share Value, so hashing on Value alone agrees with Equals.
    /// </summary>
    public override int GetHashCode() => this.Value?.GetHashCode() ?? 0;
}
