using System;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// A Type argument written as its assembly-qualified name without version details.
/// </summary>
public sealed class QualifiedTypeQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    protected override object ConvertFromString(Type targetType, string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        return Type.GetType(value, false) ?? throw new HttpArgumentException("Type", $"Type \"{value}\" was not found.");
    }
    protected override string ConvertToString(object value) => value is Type type ? type.FullName + "," + type.Assembly.GetName().Name : null;
}
