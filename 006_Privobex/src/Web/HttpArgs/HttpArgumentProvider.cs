using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Privobex.Web.PageFree;

namespace Privobex.Web.HttpArgs;

/// <summary>
/// Binds [QueryStringArgument] properties from the request, and builds the URL of a page from
/// its canonical URL and argument values.
/// </summary>
public static class HttpArgumentProvider
{
    /// <summary>
    /// Bindable properties per type, found on first use and reused after that.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (PropertyInfo Property, QueryStringArgumentAttribute Attribute)[]> arguments = new();

    /// <summary>
    /// Sets each argument property of the handler from the query string, or else from the posted
    /// form.
    /// </summary>
    public static void InitializeArguments(object handler, AhHttpContext context)
    {
        if (handler == null)
            return;

        foreach (var (property, attribute) in GetArguments(handler.GetType()))
        {
            // The query string wins over the posted form when both carry the name.
            var value = context.Request.QueryString[property.Name] ?? context.Request.Form[property.Name];
            // An empty value counts as missing, so an optional argument keeps its current value.
            if (string.IsNullOrEmpty(value))
            {
                if (!attribute.IsOptional)
                    throw new HttpArgumentException(property.Name, $"Missing required argument: {property.Name}");
                continue;
            }

            object converted;
            // Conversion errors become 400. An HttpException from the converter, such as an
            // unknown type, passes through unchanged.
            try
            {
                converted = attribute.FromString(property.PropertyType, value);
            }
            catch (Exception ex) when (ex is not HttpException)
            {
                throw new HttpArgumentException(property.Name, $"Invalid value for argument {property.Name}: {ex.Message}");
            }

            // A null result is never assigned to a non-nullable value type, which keeps its
            // current value.
            if (converted != null || !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                property.SetValue(handler, converted);
        }
    }

    public static string BuildUrl<TPage>() => BuildUrl<TPage>(Array.Empty<KeyValuePair<string, object>>());
    public static string BuildUrl<TPage>(params (string Name, object Value)[] args) => BuildUrl<TPage>(args.Select(a => new KeyValuePair<string, object>(a.Name, a.Value)).ToArray());
    /// <summary>
    /// Returns the canonical URL of TPage with the arguments whose values are not null.
    /// </summary>
    public static string BuildUrl<TPage>(params KeyValuePair<string, object>[] args)
    {
        // TPage must carry CanonicalUrl, or this throws InvalidOperationException.
        var url = typeof(TPage).GetCustomAttribute<CanonicalUrlAttribute>()?.Url
            ?? throw new InvalidOperationException($"{typeof(TPage).FullName} has no CanonicalUrl.");

        var properties = GetArguments(typeof(TPage));
        var query = new StringBuilder();
        foreach (var arg in args ?? [])
        {
            if (arg.Value == null)
                continue;

            // Names match properties case-insensitively. An unknown name uses the default
            // conversion.
            var attribute = properties.FirstOrDefault(p => string.Equals(p.Property.Name, arg.Key, StringComparison.OrdinalIgnoreCase)).Attribute
                ?? new QueryStringArgumentAttribute();
            var value = attribute.ToArgumentString(arg.Value);
            // A value the attribute writes as null is left out of the URL.
            if (value == null)
                continue;

            // Example: ("id", 5), ("q", "a b") appends "?id=5&q=a%20b" to the canonical URL.
            query.Append(query.Length == 0 ? '?' : '&');
            query.Append(Uri.EscapeDataString(arg.Key));
            query.Append('=');
            query.Append(Uri.EscapeDataString(value));
        }

        return url + query;
    }

    private static (PropertyInfo Property, QueryStringArgumentAttribute Attribute)[] GetArguments(Type type)
    {
        // Non-public properties and inherited attributes count. Read-only properties are skipped
        // because they cannot be set.
        return arguments.GetOrAdd(
            type,
            t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => (Property: p, Attribute: p.GetCustomAttribute<QueryStringArgumentAttribute>(true)))
                .Where(p => p.Attribute != null && p.Property.CanWrite)
                .ToArray()
        );
    }
}
