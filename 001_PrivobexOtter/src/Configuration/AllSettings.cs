/*
 * Finds every public static property of OtterConfig and its nested types by reflection and exposes
 * each one as a named setting. Settings and types marked Undisclosed are hidden unless showAll is
 * set. Nested type names form a dotted scope, and each setting reads, writes and picks a UI
 * control for its static property. Values written back are converted from strings, including
 * newline-separated arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.Documentation;

#nullable enable

namespace Privobex.Otter.Configuration;

public static class AllSettings
{
    /// <summary>
    /// Only disclosed settings can be found here, and names match case-insensitively. Root-level
    /// properties have a null scope, so a root property X is named ".X".
    /// </summary>
    public static ConfigSetting? GetSetting(string name) => GetAllSettings(false).FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<ConfigSetting> GetAllSettings(bool showAll = false) => GetAllSettings(typeof(OtterConfig), null, showAll);

    private static IEnumerable<ConfigSetting> GetAllSettings(Type rootType, string? rootScope, bool showAll = false)
    {
        var properties = rootType.GetProperties(BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.Public | BindingFlags.Static);

        // && binds tighter than ||, so showAll shows everything. Otherwise a property is hidden
        // when it or the type that declares it is marked Undisclosed. A hidden type's nested types
        // are still walked and checked on their own.
        foreach (var p in properties.Where(p => (showAll || (!p.IsDefined(typeof(UndisclosedAttribute))) && !rootType.IsDefined(typeof(UndisclosedAttribute)))))
        {
            yield return new ConfigSetting(rootScope, p);
        }
        foreach (var type in rootType.GetNestedTypes())
        {
            // Example: nested type Web gives scope "Web", and a type Security nested inside it
            // gives "Web.Security". A property Port in Security is then named "Web.Security.Port".
            string propertyBase = type.Name;
            if (!string.IsNullOrEmpty(rootScope))
                propertyBase = rootScope + "." + propertyBase;

            foreach (var p in GetAllSettings(type, propertyBase, showAll))
                yield return p;
        }
    }

    [System.Diagnostics.DebuggerDisplay("{" + nameof(Name) + "} = {" + nameof(Value) + "}")]
    public sealed class ConfigSettingData
    {
        public string? Name { get; set; }
        public string? PropertyName { get; set; }
        public string? Description { get; set; }
        public object? Value { get; set; }
        public string? ControlType { get; set; }
        public string? PlaceholderText { get; set; }
    }
    public sealed class ConfigSetting(string? scope, PropertyInfo property)
    {
        public ConfigSettingData ToModel() => new()
        {
            ControlType = this.ControlType.ToString(),
            Description = this.Description,
            Name = this.Name,
            PropertyName = this.Property.Name,
            Value = this.Value,
            PlaceholderText = this.Property.GetCustomAttribute<PlaceholderTextAttribute>()?.Text
        };

        /// <summary>
        /// A null Scope concatenates as empty, which is where the leading dot on root settings
        /// comes from.
        /// </summary>
        public string Name => this.Scope + "." + this.Property.Name;
        public string? Description => this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;
        public string? Scope { get; } = scope;
        public PropertyInfo Property { get; } = property;
        public Type Type => this.Property.PropertyType;
        public string TypeName => this.Type.Name;
        public GeneratedControlType ControlType
        {
            get
            {
                // The order of checks matters. Any property named password, of whatever type,
                // becomes a Password control before the array, bool and numeric checks are tried.
                if (this.Property.Name.Equals("password", StringComparison.OrdinalIgnoreCase))
                    return GeneratedControlType.Password;
                else if (this.Type.IsArray)
                    return GeneratedControlType.Array;
                else if (this.Type == typeof(Boolean))
                    return GeneratedControlType.Checkbox;
                else if (IsNumeric(this.Type))
                    return GeneratedControlType.Number;
                else
                    return GeneratedControlType.Text;
            }
        }
        public object? Value
        {
            get => this.Property.GetValue(null);
            // Incoming values, often form strings, are converted to the property's type before the
            // static property is set. Parse exceptions pass through to the caller.
            set => this.Property.SetValue(null, ConvertType(value, this.Type));
        }

        private static object? ConvertType(object? obj, Type target)
        {
            if (obj == null)
                return null;
            if (obj.GetType() == target)
                return obj;

            // All conversions start from ToString, so any non-matching input is first turned into
            // text and then parsed.
            var value = obj.ToString()!;

            if (target.IsArray)
            {
                // Array input is one element per line, with LF or CRLF endings. For example,
                // "a\r\nb" becomes two elements, each converted to the element type in turn.
                var values = Regex.Split(value!, "\\r?\\n");
                var elementType = target.GetElementType()!;
                var array = Array.CreateInstance(elementType, values.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(ConvertType(values[i], elementType), i);
                }
                return array;
            }

            var underlyingType = Nullable.GetUnderlyingType(target);
            // A Nullable target is converted as its underlying type. Null input has already
            // returned null above.
            if (underlyingType != null)
                return ConvertType(obj, underlyingType);

            if (target == typeof(Boolean))
                return Boolean.Parse(value);

            if (target == typeof(Int32))
                return Int32.Parse(value);

            if (target == typeof(Int64))
                return Int64.Parse(value);

            if (target == typeof(Decimal))
                return Decimal.Parse(value);

            if (target == typeof(Double))
                return Double.Parse(value);

            if (target == typeof(Byte))
                return Byte.Parse(value);

            if (target == typeof(DateTime))
                return AH.ParseDate(value);

            // Any other target type receives the raw string.
            return value;
        }

        /// <summary>
        /// The numeric types listed here match the parse branches in ConvertType, except DateTime,
        /// which shows as text.
        /// </summary>
        private static bool IsNumeric(Type type) => new[] { typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(byte) }.Contains(type);
    }
    public enum GeneratedControlType { Text, Array, Number, Checkbox, Password }
}
