using System;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// A Boolean argument written as Y or N.
/// </summary>
public sealed class YNQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    protected override object ConvertFromString(Type targetType, string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        // "Y" or "true" in any case gives true; any other non-empty value gives false.
        return string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A non-bool value returns null and is left out of the URL.
    /// </summary>
    protected override string ConvertToString(object value) => value is bool b ? (b ? "Y" : "N") : null;
}
