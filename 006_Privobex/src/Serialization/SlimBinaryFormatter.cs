#nullable enable
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Privobex.Serialization;

/// <summary>
/// A compact binary form for messages between processes. It writes primitives, strings, enums, dates, byte arrays,
/// arrays and lists of these, and objects of types marked <see cref="SlimSerializableAttribute"/> (their marked properties).
/// It creates no object of any other type when reading.
/// </summary>
public static class SlimBinaryFormatter
{
    /// <summary>
    /// Each tag is written as one byte and read back by its position in this list, so reordering or
    /// inserting members changes the format of existing data. New tags belong at the end.
    /// </summary>
    private enum Tag : byte
    {
        Null,
        Boolean,
        Int32,
        Int64,
        Double,
        Decimal,
        String,
        DateTime,
        DateTimeOffset,
        TimeSpan,
        Guid,
        Bytes,
        Enum,
        Array,
        List,
        Object
    }

    /// <summary>
    /// One entry per type, shared by all threads. Writing and reading must see the same property
    /// list.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> properties = new();
    private static readonly ConcurrentDictionary<string, Type> types = new(StringComparer.Ordinal);

    public static byte[] SerializeToByteArray(object? value)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed before ToArray so that everything it buffered reaches the stream.
        // Because it leaves the stream open, the outer using still owns the buffer.
        using (var writer = new BinaryWriter(buffer, PrivobexLib.UTF8Encoding, true))
            Write(writer, value);
        return buffer.ToArray();
    }
    public static object? DeserializeFromByteArray(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var reader = new BinaryReader(new MemoryStream(data, false), PrivobexLib.UTF8Encoding);
        return Read(reader);
    }

    private static void Write(BinaryWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.Write((byte)Tag.Null);
                break;
            case bool b:
                writer.Write((byte)Tag.Boolean);
                writer.Write(b);
                break;
            // The enum's type name is written with the value widened to Int64, so any underlying
            // type fits. An unsigned value above Int64.MaxValue makes Convert.ToInt64 throw
            // OverflowException.
            case Enum e:
                writer.Write((byte)Tag.Enum);
                writer.Write(GetTypeName(e.GetType()));
                writer.Write(Convert.ToInt64(e));
                break;
            case int i:
                writer.Write((byte)Tag.Int32);
                writer.Write(i);
                break;
            case long l:
                writer.Write((byte)Tag.Int64);
                writer.Write(l);
                break;
            case double d:
                writer.Write((byte)Tag.Double);
                writer.Write(d);
                break;
            case decimal m:
                writer.Write((byte)Tag.Decimal);
                writer.Write(m);
                break;
            case string s:
                writer.Write((byte)Tag.String);
                writer.Write(s);
                break;
            case DateTime dt:
                writer.Write((byte)Tag.DateTime);
                // ToBinary keeps the Kind, and FromBinary restores it.
                writer.Write(dt.ToBinary());
                break;
            case DateTimeOffset dto:
                writer.Write((byte)Tag.DateTimeOffset);
                // This is stored as UTC ticks plus the offset in whole minutes. For example, 12:00
                // UTC at +02:00 is written as the ticks of 12:00 and 120.
                writer.Write(dto.UtcTicks);
                writer.Write((short)dto.Offset.TotalMinutes);
                break;
            case TimeSpan ts:
                writer.Write((byte)Tag.TimeSpan);
                writer.Write(ts.Ticks);
                break;
            case Guid g:
                writer.Write((byte)Tag.Guid);
                // A Guid is always 16 bytes, so it has no length prefix.
                writer.Write(g.ToByteArray());
                break;
            // This must stay above the Array case so that a byte array is written as one raw block
            // and not as one tagged item per byte.
            case byte[] bytes:
                writer.Write((byte)Tag.Bytes);
                writer.Write(bytes.Length);
                writer.Write(bytes);
                break;
            case Array array:
                writer.Write((byte)Tag.Array);
                // The element type name is recorded so that reading creates an array of the same
                // element type.
                writer.Write(GetTypeName(array.GetType().GetElementType()!));
                WriteItems(writer, array);
                break;
            // Only exactly List<T> matches here. Other IList types fall through to the default
            // case.
            case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                writer.Write((byte)Tag.List);
                writer.Write(GetTypeName(list.GetType().GetGenericArguments()[0]));
                WriteItems(writer, list);
                break;
            // Any other value, including byte, short, float or char, must be of a type marked
            // SlimSerializableAttribute, or an InvalidOperationException is thrown.
            default:
                var type = value.GetType();
                EnsureSerializable(type);
                writer.Write((byte)Tag.Object);
                writer.Write(GetTypeName(type));
                var props = GetProperties(type);
                writer.Write(props.Length);
                // Each value is preceded by its name, so the reader matches by name and not by
                // position.
                foreach (var p in props)
                {
                    writer.Write(p.Name);
                    Write(writer, p.GetValue(value));
                }
                break;
        }
    }
    private static void WriteItems(BinaryWriter writer, ICollection items)
    {
        writer.Write(items.Count);
        foreach (var item in items)
            Write(writer, item);
    }

    private static object? Read(BinaryReader reader)
    {
        // A byte that is no Tag member reaches the default case and throws.
        var tag = (Tag)reader.ReadByte();
        switch (tag)
        {
            case Tag.Null:
                return null;
            case Tag.Boolean:
                return reader.ReadBoolean();
            case Tag.Int32:
                return reader.ReadInt32();
            case Tag.Int64:
                return reader.ReadInt64();
            case Tag.Double:
                return reader.ReadDouble();
            case Tag.Decimal:
                return reader.ReadDecimal();
            case Tag.String:
                return reader.ReadString();
            case Tag.DateTime:
                return DateTime.FromBinary(reader.ReadInt64());
            case Tag.DateTimeOffset:
                var utcTicks = reader.ReadInt64();
                var offset = TimeSpan.FromMinutes(reader.ReadInt16());
                // The offset is added back to get the local clock time. In the example above,
                // 12:00 UTC plus 120 minutes gives 14:00 +02:00.
                return new DateTimeOffset(utcTicks + offset.Ticks, offset);
            case Tag.TimeSpan:
                return new TimeSpan(reader.ReadInt64());
            case Tag.Guid:
                return new Guid(reader.ReadBytes(16));
            case Tag.Bytes:
                return reader.ReadBytes(reader.ReadInt32());
            case Tag.Enum:
                var enumType = ResolveType(reader.ReadString());
                if (!enumType.IsEnum)
                    throw new InvalidDataException(enumType.FullName + " is not an enum.");
                return Enum.ToObject(enumType, reader.ReadInt64());
            case Tag.Array:
            {
                var elementType = ResolveType(reader.ReadString());
                var count = reader.ReadInt32();
                var array = Array.CreateInstance(elementType, count);
                for (int i = 0; i < count; i++)
                    array.SetValue(Read(reader), i);
                return array;
            }
            case Tag.List:
            {
                var elementType = ResolveType(reader.ReadString());
                var count = reader.ReadInt32();
                // Add throws if an item does not fit the recorded element type.
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
                for (int i = 0; i < count; i++)
                    list.Add(Read(reader));
                return list;
            }
            case Tag.Object:
            {
                var type = ResolveType(reader.ReadString());
                // The type is checked before anything is created, so only marked types are ever
                // instantiated.
                EnsureSerializable(type);
                // A private parameterless constructor is also used. A type with none makes this
                // throw MissingMethodException.
                var instance = Activator.CreateInstance(type, nonPublic: true)!;
                var props = GetProperties(type).ToDictionary(p => p.Name, StringComparer.Ordinal);
                var count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var name = reader.ReadString();
                    var value = Read(reader);
                    // Names the current type lacks are still read and then dropped. Properties
                    // absent from the data keep the values set by the constructor.
                    if (props.TryGetValue(name, out var p))
                        p.SetValue(instance, value);
                }
                return instance;
            }
            default:
                throw new InvalidDataException("Invalid data.");
        }
    }

    private static void EnsureSerializable(Type type)
    {
        // Because inherit is true, a class derived from a marked class also counts as marked.
        if (!type.IsDefined(typeof(SlimSerializableAttribute), true))
            throw new InvalidOperationException(type.FullName + " is not marked SlimSerializable.");
    }

    private static PropertyInfo[] GetProperties(Type type)
    {
        return properties.GetOrAdd(
            type,
            static t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.GetIndexParameters().Length == 0 && p.IsDefined(typeof(SlimSerializableAttribute), true) && p.GetSetMethod(true) != null)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToArray()
        );
    }

    /// <summary>
    /// Only the simple assembly name is written, with no version, so the name still resolves
    /// against other builds of the assembly.
    /// </summary>
    private static string GetTypeName(Type type) => type.FullName + "," + type.Assembly.GetName().Name;
    private static Type ResolveType(string name)
    {
        if (types.TryGetValue(name, out var cached))
            return cached;

        var comma = name.LastIndexOf(',');
        if (comma < 0)
            throw new InvalidDataException("Invalid type name.");

        var typeName = name[..comma];
        var assemblyName = name[(comma + 1)..];
        // Names starting with "System." are tried through Type.GetType. Any other name is searched
        // for only in assemblies already loaded with that simple name; none are loaded here. Only
        // successful lookups are cached.
        var type = (typeName.StartsWith("System.", StringComparison.Ordinal) ? Type.GetType(typeName, false) : null)
            ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name == assemblyName)?.GetType(typeName, false)
            ?? throw new InvalidDataException($"Type {name} was not found.");

        types[name] = type;
        return type;
    }
}
