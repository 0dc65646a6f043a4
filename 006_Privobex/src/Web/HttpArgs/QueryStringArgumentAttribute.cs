using System;
using System.ComponentModel;
using System.Globalization;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// Binds a page or handler property to the request argument of the same name (see
/// HttpArgumentProvider). A missing argument fails the request unless IsOptional is set.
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

        return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
    }
    protected virtual string ConvertToString(object value)
    {
        if (value == null)
            return null;

        return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
    }
}
