using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Column-to-property assignments for one result set; columns without a matching writable property
/// are ignored. Property names are matched case-insensitively.
/// </summary>
internal sealed class RowMapper<T>
{
    /// <summary>
    /// Built once per T from public, writable, non-indexer properties. Among names that differ only
    /// by case, the first one reflection returns wins.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> properties = typeof(T)
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
        .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One slot per column, by ordinal. A null slot means the column is skipped.
    /// </summary>
    private readonly PropertyInfo?[] columns;

    private RowMapper(PropertyInfo?[] columns) => this.columns = columns;

    public static RowMapper<T> Create(IGenericDbReader reader)
    {
        var columns = new PropertyInfo?[reader.FieldCount];
        for (int i = 0; i < columns.Length; i++)
            columns[i] = properties.GetValueOrDefault(reader.GetName(i));
        return new RowMapper<T>(columns);
    }

    public T ReadRow(IGenericDbReader reader)
    {
        // T needs a public parameterless constructor or must be a struct; otherwise this throws.
        var row = Activator.CreateInstance<T>();
        // Boxed once so that setters on a struct T change the same copy that is returned.
        object boxed = row!;
        for (int i = 0; i < this.columns.Length; i++)
        {
            var property = this.columns[i];
            // A NULL column leaves the property at its constructed value instead of setting it.
            if (property is not null && !reader.IsDBNull(i))
                property.SetValue(boxed, ReadValue(reader, i, property.PropertyType));
        }
        return (T)boxed;
    }

    private static object? ReadValue(IGenericDbReader reader, int ordinal, Type type)
    {
        // A Nullable<X> property is converted as X; the boxed X can be assigned to the X?
        // property.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(YNIndicator))
            return reader.GetYNIndicator(ordinal);

        return DbValue.Convert(reader.GetValue(ordinal), type);
    }
}

internal static class DbValue
{
    /// <summary>
    /// Converts a provider value (which may differ in width or kind from the CLR type it is read
    /// into) to <paramref name="type"/>; null and DBNull give null.
    /// </summary>
    public static object? Convert(object? value, Type type)
    {
        if (value is null || value is DBNull)
            return null;

        type = Nullable.GetUnderlyingType(type) ?? type;
        // A value that is already of the target type is returned without conversion.
        if (type.IsInstanceOfType(value))
            return value;

        if (type == typeof(YNIndicator))
        {
            return value switch
            {
                bool b => (YNIndicator)b,
                string s => (YNIndicator)s,
                _ => throw new InvalidCastException($"Cannot convert {value.GetType().Name} to YNIndicator.")
            };
        }
        if (type == typeof(bool) && value is YNIndicator yn)
            return (bool)yn;
        if (type == typeof(string))
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        // An empty string skips this case and falls through to ChangeType.
        if (type == typeof(char) && value is string str && str.Length > 0)
            return str[0];
        if (type.IsEnum)
            return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, value);
        if (type == typeof(DateTimeOffset) && value is DateTime dt)
            return new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt);
        if (type == typeof(Guid) && value is string g)
            return Guid.Parse(g);

        // Any other pair, such as long to int, goes through ChangeType, which throws on overflow
        // or unsupported types.
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}
