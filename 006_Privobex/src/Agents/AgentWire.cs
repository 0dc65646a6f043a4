#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Privobex.Agents;

/// <summary>
/// How values cross the agent protocol: text and numbers directly; method arguments and results as JSON of their declared type.
/// </summary>
internal static class AgentWire
{
    private static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.None, Converters = [new DriveInfoConverter()] };

    public static void WriteNullable(this BinaryWriter writer, string? value)
    {
        writer.Write(value != null);
        if (value != null)
            writer.Write(value);
    }
    public static string? ReadNullable(this BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;
    public static void WriteBytes(this BinaryWriter writer, byte[] bytes)
    {
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }
    public static byte[] ReadBytes(this BinaryReader reader) => reader.ReadBytes(reader.ReadInt32());
    public static void WriteStrings(this BinaryWriter writer, string[] values)
    {
        writer.Write(values.Length);
        foreach (var v in values)
            writer.Write(v);
    }
    public static string[] ReadStrings(this BinaryReader reader)
    {
        var values = new string[reader.ReadInt32()];
        for (int i = 0; i < values.Length; i++)
            values[i] = reader.ReadString();
        return values;
    }

    public static string ToJson(object? value) => JsonConvert.SerializeObject(value, Settings);
    public static object? FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, Settings);

    public static void WriteMethod(this BinaryWriter writer, MethodBase method)
    {
        writer.Write(method.DeclaringType!.AssemblyQualifiedName!);
        writer.Write(method.Name);
        writer.WriteStrings(method.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName!).ToArray());
    }
    public static MethodBase ReadMethod(this BinaryReader reader)
    {
        var type = Type.GetType(reader.ReadString(), true)!;
        var name = reader.ReadString();
        var parameterTypes = reader.ReadStrings().Select(t => Type.GetType(t, true)!).ToArray();
        return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, parameterTypes, null)
            ?? throw new MissingMethodException(type.FullName, name);
    }

    /// <summary>
    /// A drive crosses as its name; the other side describes the drive of that name.
    /// </summary>
    private sealed class DriveInfoConverter : JsonConverter<DriveInfo>
    {
        public override void WriteJson(JsonWriter writer, DriveInfo? value, JsonSerializer serializer) => writer.WriteValue(value?.Name);
        public override DriveInfo? ReadJson(JsonReader reader, Type objectType, DriveInfo? existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.Value is string name ? new DriveInfo(name) : null;
    }
}
