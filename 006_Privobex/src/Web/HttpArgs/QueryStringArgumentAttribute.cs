using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// Binds a page or handler property to the request argument of the same name (see
/// HttpArgumentProvider). A missing argument fails the request unless IsOptional is set; an
/// array argument is written as its items separated by commas.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public class QueryStringArgumentAttribute : Attribute
{
    public bool IsOptional { get; set; }

    internal object FromString(Type targetType, string value) => this.ConvertFromString(targetType, value);
    internal string ToArgumentString(object value) => this.ConvertToString(value);

    protected virtual object ConvertFromString(Type targetType, string value)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type == typeof(string))
            return value;
        if (string.IsNullOrEmpty(value))
            return null;
        if (type.IsArray)
        {
            var items = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            for (int i = 0; i < items.Length; i++)
                array.SetValue(this.ConvertFromString(type.GetElementType(), items[i]), i);
            return array;
        }

        return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
    }
    protected virtual string ConvertToString(object value)
    {
        if (value == null)
            return null;
        if (value is Array array)
            return string.Join(",", array.Cast<object>().Select(this.ConvertToString));

        return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
    }
}
