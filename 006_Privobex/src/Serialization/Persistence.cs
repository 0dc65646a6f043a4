#nullable enable
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using Privobex.DbUpdater;

namespace Privobex.Serialization;

/// <summary>
/// Saves objects as XML and reads them back: the root element is named after the type (with an Assembly attribute),
/// and holds one Properties element. A property with a simple value (text, number, enum, date, ...) is an attribute of it;
/// any other property is a child element: a nested object's own root element, a collection's Item elements, a dictionary's
/// Item elements with a Key attribute, a custom serializer's content, or the base64 text of an encrypted value.
/// Only properties marked <see cref="PersistentAttribute"/> are saved.
/// </summary>
public static class Persistence
{
    private const string PropertiesElement = "Properties";
    private const string ItemElement = "Item";

    /// <summary>
    /// Keyed by type and includeNonPublic, since the two lists differ; each pair is computed once.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, bool), PropertyInfo[]> persistentProperties = new();
    /// <summary>
    /// Case-insensitive like the assembly and PersistFrom comparisons; only found types are stored,
    /// so types from later-loaded extensions still resolve.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Type?> resolvedTypes = new(StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<PropertyInfo> GetPersistentProperties(this Type type, bool includeNonPublic = true)
    {
        ArgumentNullException.ThrowIfNull(type);
        return persistentProperties.GetOrAdd((type, includeNonPublic), static k => FindPersistentProperties(k.Item1, k.Item2));
    }

    [return: NotNullIfNotNull(nameof(instance))]
    public static string? SerializeToPersistedObjectXml(this object? instance) => instance == null ? null : SerializeObject(instance).ToString(SaveOptions.DisableFormatting);

    public static object DeserializeFromPersistedObjectXml(string xml) => DeserializeFromPersistedObjectXml(xml, true);
    /// <param name="allowMissingProperties">When false, a saved value that matches no persistent property throws; when true it is
    /// ignored, or passed to <see cref="IMissingPersistentPropertyHandler"/> if the type implements it.</param>
    public static object DeserializeFromPersistedObjectXml(string xml, bool allowMissingProperties)
    {
        // Null or empty XML throws here; TryDeserialize returns false for it instead.
        ArgumentException.ThrowIfNullOrEmpty(xml);
        return DeserializeObject(XElement.Parse(xml), allowMissingProperties);
    }
    public static T DeserializeFromPersistedObjectXml<T>(this string xml, bool allowMissingProperties = true)
    {
        var instance = DeserializeFromPersistedObjectXml(xml, allowMissingProperties);
        if (instance is T t)
            return t;

        throw new InvalidOperationException($"Persisted object is a {instance.GetType().FullName}, not a {typeof(T).FullName}.");
    }

    private static bool TryDeserialize(string? xml, [NotNullWhen(true)] out object? instance, bool allowMissingProperties)
    {
        instance = null;
        if (string.IsNullOrEmpty(xml))
            return false;

        try
        {
            instance = DeserializeFromPersistedObjectXml(xml, allowMissingProperties);
            return true;
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or FormatException or OverflowException or ArgumentException or MissingMethodException or TargetInvocationException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
    public static bool TryDeserializeFromPersistedObjectXml<T>(string? xml, [NotNullWhen(true)] out T? instance, bool allowMissingProperties = true)
    {
        if (TryDeserialize(xml, out var value, allowMissingProperties) && value is T t)
        {
            instance = t;
            return true;
        }

        instance = default;
        return false;
    }

    /// <summary>
    /// True when <paramref name="xml"/> holds an object of exactly type <typeparamref name="T"/>; only the root element is read.
    /// </summary>
    public static bool IsExactType<T>(string? xml) => TryGetPersistedType(xml) == typeof(T);
    /// <summary>
    /// True for T itself too; a type that cannot be resolved gives false.
    /// </summary>
    public static bool IsTypeOrSubclass<T>(string? xml) => TryGetPersistedType(xml) is Type t && typeof(T).IsAssignableFrom(t);

    private static Type? TryGetPersistedType(string? xml)
    {
        if (string.IsNullOrEmpty(xml))
            return null;

        try
        {
            // Reads only the root start tag, so property values are neither parsed nor checked.
            using var reader = XmlReader.Create(new System.IO.StringReader(xml));
            if (reader.MoveToContent() != XmlNodeType.Element)
                return null;

            // Decoding reverses EncodeLocalName, e.g. _x002B_ back to the '+' of a nested type
            // name.
            return ResolveType(XmlConvert.DecodeName(reader.LocalName), reader.GetAttribute("Assembly"));
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static XElement SerializeObject(object instance)
    {
        var type = instance.GetType();
        var properties = new XElement(PropertiesElement);

        foreach (var property in GetPersistentProperties(type))
        {
            var attr = property.GetCustomAttribute<PersistentAttribute>(true)!;
            var value = property.GetValue(instance);
            // A null property is not written; on reading it keeps whatever the constructor set.
            if (value == null)
                continue;

            // A custom serializer wins over encryption and the simple/complex choice; reading
            // checks in the same order.
            if (attr.CustomSerializer != null)
            {
                var serialized = CreateCustomSerializer(attr.CustomSerializer).Serialize(value);
                properties.Add(new XElement(property.Name, serialized));
            }
            else if (attr.Encrypted && Encrypter.Default is { } encrypter)
            {
                // Encrypted values are always an element with Encrypted="True" and base64
                // ciphertext, never an attribute.
                properties.Add(new XElement(property.Name, new XAttribute("Encrypted", "True"), Convert.ToBase64String(encrypter.Encrypt(ToBytes(value)))));
            }
            else if (IsSimple(property.PropertyType, value))
            {
                properties.SetAttributeValue(property.Name, ToText(value));
            }
            else
            {
                properties.Add(new XElement(property.Name, SerializeComplex(value)));
            }
        }

        return new XElement(
            XmlConvert.EncodeLocalName(type.FullName!),
            new XAttribute("Assembly", type.Assembly.GetName().Name!),
            properties
        );
    }

    private static object SerializeComplex(object value)
    {
        // Dictionaries come first because every IDictionary is also IEnumerable.
        if (value is IDictionary dictionary)
        {
            var items = new List<XElement>();
            foreach (DictionaryEntry entry in dictionary)
                items.Add(new XElement(ItemElement, new XAttribute("Key", ToText(entry.Key)), entry.Value == null ? null : SerializeItem(entry.Value)));
            return items;
        }

        if (value is IEnumerable enumerable)
            return enumerable.Cast<object?>().Select(i => i == null ? new XElement(ItemElement) : new XElement(ItemElement, SerializeItem(i))).ToList();

        return SerializeObject(value);
    }
    private static object SerializeItem(object value) => IsSimple(value.GetType(), value) ? ToText(value) : SerializeComplex(value);

    private static object DeserializeObject(XElement root, bool allowMissingProperties)
    {
        var typeName = XmlConvert.DecodeName(root.Name.LocalName);
        var assemblyName = (string?)root.Attribute("Assembly");
        var type = ResolveType(typeName, assemblyName) ?? throw new InvalidOperationException($"Type {typeName} ({assemblyName}) was not found; the extension that provides it may not be loaded.");

        // Needs a parameterless constructor, which may be private.
        var instance = Activator.CreateInstance(type, nonPublic: true)!;
        // Names match case-insensitively, so changing only a property's case keeps old data
        // readable.
        var properties = GetPersistentProperties(type).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        var missing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var propertiesElement = root.Element(PropertiesElement);

        if (propertiesElement != null)
        {
            // Attributes are applied before elements, so an element wins when both name the same
            // property.
            foreach (var attribute in propertiesElement.Attributes())
            {
                var name = attribute.Name.LocalName;
                if (properties.TryGetValue(name, out var property))
                    SetValue(instance, property, FromText(attribute.Value, property.PropertyType));
                else
                    missing[name] = attribute.Value;
            }

            foreach (var element in propertiesElement.Elements())
            {
                var name = element.Name.LocalName;
                if (!properties.TryGetValue(name, out var property))
                {
                    // Kept as outer XML so a handler can still convert it.
                    missing[name] = element.ToString(SaveOptions.DisableFormatting);
                    continue;
                }

                var attr = property.GetCustomAttribute<PersistentAttribute>(true)!;
                object? value;
                if (attr.CustomSerializer != null)
                    value = CreateCustomSerializer(attr.CustomSerializer).Deserialize(element);
                else if ((string?)element.Attribute("Encrypted") == "True")
                    value = FromBytes(Decrypt(element.Value, name), property.PropertyType);
                else
                    value = DeserializeComplex(element, property.PropertyType, allowMissingProperties);

                SetValue(instance, property, value);
            }
        }

        if (missing.Count > 0)
        {
            // Checked after all known properties are set; the built instance is then discarded.
            if (!allowMissingProperties)
                throw new InvalidOperationException($"{type.FullName} has no persistent properties named {string.Join(", ", missing.Keys)}.");

            // Called only when missing properties are allowed.
            if (instance is IMissingPersistentPropertyHandler handler)
                handler.OnDeserializedMissingProperties(missing);
        }

        return instance;
    }

    private static object? DeserializeComplex(XElement element, Type type, bool allowMissingProperties)
    {
        var targetType = Nullable.GetUnderlyingType(type) ?? type;

        if (GetDictionaryTypes(targetType) is var (keyType, valueType))
        {
            // Interface or abstract dictionary types are filled as Dictionary<K,V>; concrete ones
            // need a parameterless constructor.
            var dictionaryType = targetType.IsInterface || targetType.IsAbstract ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : targetType;
            var dictionary = (IDictionary)Activator.CreateInstance(dictionaryType)!;
            foreach (var item in element.Elements(ItemElement))
                dictionary[FromText((string?)item.Attribute("Key") ?? string.Empty, keyType)!] = DeserializeItem(item, valueType, allowMissingProperties);
            return dictionary;
        }

        // string is excluded because it is IEnumerable<char> but is read as text.
        if (targetType != typeof(string) && GetElementType(targetType) is Type elementType)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
            foreach (var item in element.Elements(ItemElement))
                list.Add(DeserializeItem(item, elementType, allowMissingProperties));

            if (targetType.IsArray)
            {
                var array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            // The List<T> serves List<T> and its interfaces, e.g. IList<T> or IEnumerable<T>;
            // other types need Add(T), e.g. HashSet<T>.
            if (targetType.IsAssignableFrom(list.GetType()))
                return list;

            var collection = Activator.CreateInstance(targetType)!;
            var add = targetType.GetMethod("Add", [elementType]) ?? throw new InvalidOperationException($"Cannot fill a {targetType.FullName}.");
            foreach (var item in list)
                add.Invoke(collection, [item]);
            return collection;
        }

        var objectElement = element.Elements().FirstOrDefault();
        // A child element is a nested object's root; without one, the text is a simple value.
        return objectElement == null ? FromText(element.Value, targetType) : DeserializeObject(objectElement, allowMissingProperties);
    }
    private static object? DeserializeItem(XElement item, Type type, bool allowMissingProperties)
    {
        // An empty Item is how null entries are written.
        if (item.IsEmpty)
            return null;
        if (!item.HasElements)
            return FromText(item.Value, type);

        return DeserializeComplex(item, type, allowMissingProperties);
    }

    private static void SetValue(object instance, PropertyInfo property, object? value)
    {
        // Falls back to the declaring type's property to find a setter, private ones included.
        var setter = property.GetSetMethod(true) ?? property.DeclaringType?.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetSetMethod(true);
        if (setter != null)
        {
            setter.Invoke(instance, [value]);
            return;
        }

        // A get-only list property is refilled in place: cleared, then each read item added.
        if (value is IEnumerable items && property.GetValue(instance) is IList list && !list.IsReadOnly)
        {
            list.Clear();
            foreach (var item in items)
                list.Add(item);
            return;
        }

        throw new InvalidOperationException($"Persistent property {property.DeclaringType?.FullName}.{property.Name} cannot be set.");
    }

    private static PropertyInfo[] FindPersistentProperties(Type type, bool includeNonPublic)
    {
        var result = new List<PropertyInfo>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Walks from the most derived type up; the name set lets a derived property hide a base
        // one of the same name. Indexers are skipped.
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
        {
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | (includeNonPublic ? BindingFlags.NonPublic : 0)))
            {
                if (p.GetIndexParameters().Length > 0 || !names.Add(p.Name))
                    continue;

                var attr = p.GetCustomAttribute<PersistentAttribute>(true);
                if (attr != null)
                    result.Add(p);
            }
        }

        return [.. result];
    }

    /// <summary>
    /// A new serializer instance per use; the type needs a parameterless constructor.
    /// </summary>
    private static ICustomPersistentSerializer CreateCustomSerializer(Type type) => Activator.CreateInstance(type, nonPublic: true) as ICustomPersistentSerializer ?? throw new InvalidOperationException($"{type.FullName} is not an {nameof(ICustomPersistentSerializer)}.");

    private static byte[] ToBytes(object value) => value switch
    {
        byte[] b => b,
        SecureString s => PrivobexLib.UTF8Encoding.GetBytes(s.Unprotect() ?? string.Empty),
        _ => PrivobexLib.UTF8Encoding.GetBytes(ToText(value))
    };
    private static object? FromBytes(byte[] bytes, Type type)
    {
        if (type == typeof(byte[]))
            return bytes;
        if (type == typeof(SecureString))
            return AH.CreateSecureString(PrivobexLib.UTF8Encoding.GetString(bytes));
        return FromText(PrivobexLib.UTF8Encoding.GetString(bytes), type);
    }
    private static byte[] Decrypt(string base64, string propertyName)
    {
        // Throws rather than return ciphertext when no encryption key is configured.
        var encrypter = Encrypter.Default ?? throw new InvalidOperationException($"The value of {propertyName} is encrypted, but no encryption key is configured.");
        return encrypter.Decrypt(Convert.FromBase64String(base64));
    }

    private static bool IsSimple(Type type, object? value)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        // An object-typed property is judged by its runtime type: an int there becomes an
        // attribute, but FromText reads it back as a string.
        if (t == typeof(object) && value != null)
            t = value.GetType();

        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(DateTimeOffset)
            || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(Version) || t == typeof(byte[]) || t == typeof(SecureString);
    }

    /// <summary>
    /// Invariant culture throughout, so files read the same under any locale; TimeSpan "c" gives
    /// e.g. 1.02:03:04. Enum precedes IFormattable, which every enum implements.
    /// </summary>
    private static string ToText(object value) => value switch
    {
        string s => s,
        byte[] b => Convert.ToBase64String(b),
        SecureString s => s.Unprotect() ?? string.Empty,
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
        bool b => b ? "True" : "False",
        Enum e => e.ToString(),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };
    private static object? FromText(string text, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(string) || t == typeof(object))
            return text;
        // Empty text is null only for Nullable<T>; string is handled first, so empty strings stay
        // strings.
        if (Nullable.GetUnderlyingType(type) != null && text.Length == 0)
            return null;
        if (t == typeof(byte[]))
            return Convert.FromBase64String(text);
        if (t == typeof(SecureString))
            return AH.CreateSecureString(text);
        // Names match case-insensitively; flag combinations written as "A, B" parse back.
        if (t.IsEnum)
            return Enum.Parse(t, text, true);
        if (t == typeof(bool))
            return bool.Parse(text);
        if (t == typeof(DateTime))
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (t == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (t == typeof(TimeSpan))
            return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (t == typeof(Guid))
            return Guid.Parse(text);
        if (t == typeof(Version))
            return Version.Parse(text);
        // Only the first character is kept.
        if (t == typeof(char))
            return text.Length > 0 ? text[0] : '\0';
        // Invariant culture: '.' is the decimal separator and no group separators are expected.
        if (t.IsPrimitive || t == typeof(decimal))
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);

        throw new InvalidOperationException($"Cannot read a {t.FullName} from text.");
    }

    private static (Type Key, Type Value)? GetDictionaryTypes(Type type)
    {
        // Only generic IDictionary<K,V> is recognized when reading.
        var dictionaryInterface = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));

        if (dictionaryInterface == null)
            return null;

        var args = dictionaryInterface.GetGenericArguments();
        return (args[0], args[1]);
    }
    private static Type? GetElementType(Type type)
    {
        if (type.IsArray)
            return type.GetElementType();

        var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? type
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        return enumerable?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Finds a type among the loaded assemblies by its full name, preferring the named assembly, then by the names in <see cref="PersistFromAttribute"/>.
    /// </summary>
    private static Type? ResolveType(string typeName, string? assemblyName)
    {
        var key = typeName + "," + assemblyName;
        // Only found types are cached; a failed lookup is tried again next time.
        if (resolvedTypes.TryGetValue(key, out var cached) && cached != null)
            return cached;

        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
        // Order: the named assembly, then any loaded assembly with that full name, then
        // PersistFrom names. Only already loaded assemblies are searched.
        var type = assemblies.FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))?.GetType(typeName, false)
            ?? assemblies.Select(a => a.GetType(typeName, false)).FirstOrDefault(t => t != null)
            ?? FindPersistFromType(assemblies, typeName, assemblyName);

        if (type != null)
            resolvedTypes[key] = type;

        return type;
    }
    private static Type? FindPersistFromType(Assembly[] assemblies, string typeName, string? assemblyName)
    {
        var full = typeName + "," + assemblyName;
        foreach (var assembly in assemblies)
        {
            Type?[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The exception still supplies the loadable types, with null for the rest.
                types = ex.Types;
            }

            foreach (var type in types)
            {
                if (type == null)
                    continue;

                foreach (var attr in type.GetCustomAttributes<PersistFromAttribute>(false))
                {
                    // Spaces are removed, so "Ns.Type, Asm" matches "Ns.Type,Asm"; the first match
                    // in assembly order wins.
                    var name = attr.TypeName.Replace(" ", string.Empty);
                    if (string.Equals(name, full, StringComparison.OrdinalIgnoreCase) || string.Equals(name, typeName, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }
        }

        return null;
    }
}
