#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Mapping;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Moves values between an action statement and the properties of the component it calls: each
/// argument goes to the property with a matching [ScriptAlias] (the positional argument to the
/// class's [DefaultProperty]), and output arguments are read back into variables.
/// </summary>
public static class ScriptPropertyMapper
{
    /// <summary>
    /// Evaluates each argument text in context and sets it on target or its template, recording
    /// coerced values in inputState when given.
    /// </summary>
    public static async Task SetPropertiesAsync(object target, ActionStatement statement, IExecuterContext context, OperationInputState? inputState = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(context);

        var type = target.GetType();
        // An ensure operation's configuration properties are on its template.
        var template = (target as EnsureOperation)?.GetConfigurationTemplate();
        var values = new List<(object Owner, PropertyInfo Property, string Text)>();
        // An unknown name fails the statement unless target is an ICustomArgumentMapper; then the
        // argument is left unset here.
        foreach (var argument in statement.Arguments)
        {
            // A property of the operation wins over a template property with the same alias.
            var property = FindProperty(type, argument.Key);
            if (property != null)
                values.Add((target, property, argument.Value));
            else if (template != null && FindProperty(template.GetType(), argument.Key) is { } templateProperty)
                values.Add((template, templateProperty, argument.Value));
            else if (target is not ICustomArgumentMapper)
                throw new ExecutionFailureException($"The {statement.ActionName.Name} operation has no argument named {argument.Key}.");
        }

        if (statement.PositionalArguments.Count > 0)
        {
            object owner = target;
            var defaultName = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            // The template's default property is used only when the operation declares none.
            if (string.IsNullOrEmpty(defaultName) && template != null)
            {
                owner = template;
                defaultName = template.GetType().GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            }
            var property = string.IsNullOrEmpty(defaultName) ? null : owner.GetType().GetProperty(defaultName);
            if (property == null)
                throw new ExecutionFailureException($"The {statement.ActionName.Name} operation does not take a default argument.");
            // A named argument for the same property wins and the positional value is dropped;
            // only the first positional argument is ever used.
            if (!values.Any(v => v.Property == property))
                values.Add((owner, property, statement.PositionalArguments[0]));
        }

        // Names were all matched above, so an unknown argument fails before any text is evaluated.
        // A failing evaluation leaves earlier properties already set.
        foreach (var (owner, property, text) in values)
        {
            var value = CoerceValue(await context.EvaluateAsync(text).ConfigureAwait(false), property);
            inputState?.Add(property.Name, value);
            property.SetValue(owner, value);
        }
    }

    /// <summary>
    /// Copies output properties into their variables after the operation ran; a null outArguments
    /// reads nothing.
    /// </summary>
    public static void ReadOutputs(object target, IEnumerable<KeyValuePair<string, RuntimeVariableName>> outArguments, IExecuterContext context)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(context);

        foreach (var output in outArguments ?? [])
        {
            var property = FindProperty(target.GetType(), output.Key)
                ?? throw new ExecutionFailureException($"The {target.GetType().Name} operation has no output named {output.Key}.");

            var value = ToRuntimeValue(property.GetValue(target));
            // A scalar read into a vector variable becomes a one-item list, or an empty list when
            // its text is empty or the property was null.
            if (output.Value.Type == RuntimeValueType.Vector && value.ValueType == RuntimeValueType.Scalar)
                value = new RuntimeValue(string.IsNullOrEmpty(value.AsString()) ? [] : [value]);

            context.SetVariableValue(output.Value, value);
        }
    }

    /// <summary>
    /// Converts a value to the type of the property (or to <paramref name="type"/>): text, numbers,
    /// booleans, enums, lists and maps of these, or the RuntimeValue itself. An empty scalar gives
    /// null for a nullable or reference type.
    /// </summary>
    public static object? CoerceValue(RuntimeValue value, PropertyInfo property, Type? type = null)
    {
        ArgumentNullException.ThrowIfNull(property);
        type ??= property.PropertyType;
        // Nullable<T> is converted as T; underlying being non-null means null is allowed.
        var underlying = Nullable.GetUnderlyingType(type);
        var targetType = underlying ?? type;

        if (targetType == typeof(RuntimeValue))
            return value;
        // A list or map assigned to a string property gets its ToString text.
        if (targetType == typeof(string))
            return value.ValueType == RuntimeValueType.Scalar ? value.AsString() : value.ToString();
        // Object properties get scalars as text, and lists or maps as the RuntimeValue itself.
        if (targetType == typeof(object))
            return value.ValueType == RuntimeValueType.Scalar ? value.AsString() : value;

        // Keys of the created map compare ignoring case; each value is coerced to the dictionary's
        // value type.
        if (value.ValueType == RuntimeValueType.Map && GetDictionaryValueType(targetType) is { } mapValueType)
        {
            var map = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), mapValueType), StringComparer.OrdinalIgnoreCase)!;
            foreach (var pair in value.AsDictionary()!)
                map[pair.Key] = CoerceValue(pair.Value, property, mapValueType);
            return map;
        }

        if (GetEnumerableType(targetType) is { } itemType)
        {
            // An empty scalar gives an empty list, not a list holding one empty string.
            var items = value.ValueType == RuntimeValueType.Scalar && string.IsNullOrEmpty(value.AsString()) ? [] : value.AsEnumerable();
            // Built as List<T>; arrays are copied from it, and other collection types receive the
            // List<T> itself.
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (var item in items)
                list.Add(CoerceValue(item, property, itemType));

            if (targetType.IsArray)
            {
                var array = Array.CreateInstance(itemType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            return list;
        }

        // Only scalars pass here: a list or map for a scalar-typed property fails the statement.
        if (value.ValueType != RuntimeValueType.Scalar)
            throw new ExecutionFailureException($"Cannot assign a {value.ValueType} value to {property.Name}.");

        var text = value.AsString()!;
        // Blank text gives null for nullable and reference types, else the default, e.g. 0 for int
        // and false for bool.
        if (string.IsNullOrWhiteSpace(text))
            return underlying != null || !targetType.IsValueType ? null : Activator.CreateInstance(targetType);

        // Parse errors become ExecutionFailureException so the statement fails naming the text and
        // property.
        try
        {
            // Only true or false in any case is accepted, so yes or 1 fail.
            if (targetType == typeof(bool))
                return bool.Parse(text.Trim());
            // Names match ignoring case; numeric text also parses, even for an undefined member.
            if (targetType.IsEnum)
                return Enum.Parse(targetType, text.Trim(), true);
            // A plain number is seconds in invariant culture, e.g. "90" gives 00:01:30; other text
            // such as "00:01:30" goes to the converter.
            if (targetType == typeof(TimeSpan) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return TimeSpan.FromSeconds(seconds);

            // Invariant culture reads "1.5" with a dot whatever the server's culture.
            var converter = TypeDescriptor.GetConverter(targetType);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(text.Trim());
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or OverflowException)
        {
            throw new ExecutionFailureException($"\"{text}\" is not a valid value for {property.Name}: {ex.Message}");
        }

        // Reached when no converter reads strings.
        throw new ExecutionFailureException($"{property.Name} cannot be set from OtterScript.");
    }

    /// <summary>
    /// Returns T for an array or an IEnumerable&lt;T&gt; other than a string or a map, else null.
    /// </summary>
    public static Type? GetEnumerableType(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // String is IEnumerable<char> and dictionaries are IEnumerable<KeyValuePair>, so both are
        // excluded and handled as scalar or map.
        if (type == typeof(string) || GetDictionaryValueType(type) != null)
            return null;
        if (type.IsArray)
            return type.GetElementType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return type.GetGenericArguments()[0];

        // For a class such as List<int>, the first IEnumerable<T> interface found gives T.
        return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Value type of an IDictionary or IReadOnlyDictionary keyed by string, e.g.
    /// IReadOnlyDictionary&lt;string, int&gt; gives int; else null.
    /// </summary>
    private static Type? GetDictionaryValueType(Type type)
    {
        // GetInterfaces on an interface does not list the interface itself, so it is added for
        // properties declared as IDictionary<string, T>.
        var types = type.IsInterface ? type.GetInterfaces().Append(type) : type.GetInterfaces();
        foreach (var i in types)
        {
            if (i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(IDictionary<,>) || i.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)) && i.GetGenericArguments()[0] == typeof(string))
                return i.GetGenericArguments()[1];
        }

        return null;
    }

    /// <summary>
    /// Only public instance properties with a matching [ScriptAlias], ignoring case; the C#
    /// property name alone never matches.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string alias)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(p => p.GetCustomAttributes<ScriptAliasAttribute>().Any(a => string.Equals(a.Alias, alias, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// String is matched before IEnumerable so text is not split into characters; bools become
    /// lowercase, and numbers use invariant culture, e.g. 1.5 gives "1.5".
    /// </summary>
    private static RuntimeValue ToRuntimeValue(object? value) => value switch
    {
        null => default,
        RuntimeValue v => v,
        string s => s,
        bool b => b ? "true" : "false",
        IFormattable f and not IEnumerable => f.ToString(null, CultureInfo.InvariantCulture),
        IDictionary d => new RuntimeValue(d.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => ToRuntimeValue(d[k]), StringComparer.OrdinalIgnoreCase)),
        IEnumerable e => new RuntimeValue(e.Cast<object?>().Select(ToRuntimeValue)),
        _ => value.ToString()
    };
}
