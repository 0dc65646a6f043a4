/*
 * Helpers for the Otter web application. They turn rich descriptions into HTML controls and derive
 * side-by-side stylesheet and script paths from a control's type namespace. A query string
 * attribute reads and writes RaftId values either as an integer index or as a string.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

#nullable enable

namespace Privobex.Otter.WebApplication;

/// <summary>
/// Specifies that the DatabaseMigrateHandler should not be run before the target handler
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class DatabaseNotRequiredAttribute : Attribute;

internal static class Extensions
{
    /// <summary>
    /// A null description produces a LiteralHtml whose content is null rather than throwing.
    /// </summary>
    public static ISimpleControl ToControl(this RichDescription? description) => new LiteralHtml(description?.ToHtml(), false);

    public static StylesheetResource GetSideBySideStyleSheetResource(this ISimpleControl control)
    {
        return new StylesheetResource(GetResourcePath(control.GetType()) + ".css");
    }
    public static JavascriptResource GetSideBySideJavascriptResource(this ISimpleControl control)
    {
        return new JavascriptResource(GetResourcePath(control.GetType()) + ".js");
    }
    public static StylesheetResource GetSideBySideDarkModeStyleSheetResource(this ISimpleControl control)
    {
        return new StylesheetResource(GetResourcePath(control.GetType()) + ".DarkMode.css");
    }

    /// <summary>
    /// Example: Privobex.Otter.WebApplication.Pages.Foo becomes /pages/foo.cs; only the first
    /// ".WebApplication." segment counts, and a type outside such a namespace throws
    /// InvalidOperationException.
    /// </summary>
    public static string GetResourcePath(System.Type type)
    {
        var typeNs = type.FullName;
        int webAppNsIndex = typeNs.IndexOf(".WebApplication.");
        if (webAppNsIndex < 0)
            throw new InvalidOperationException("Type must be in namespace" + typeNs.IndexOf(".WebApplication.").ToString());

        var controlPath = typeNs.Substring(webAppNsIndex + ".WebApplication.".Length).Replace(".", "/") + ".cs";
        // Lowercasing happens before callers append suffixes, so ".DarkMode.css" keeps its
        // capitals while the rest of the path is lower case.
        return "/" + controlPath.ToLowerInvariant();
    }
}

/// <summary>
/// Querystring argument whose type is an int -or- RaftId (serialized by index)
/// </summary>
public sealed class IdQueryStringArgumentAttribute : QueryStringArgumentAttribute
{
    /// <summary>
    /// Numeric text such as "12" yields RaftId(12); other text, including null, yields
    /// RaftId(value). Either way the target must be RaftId or RaftId?, or the method throws.
    /// </summary>
    protected override object? ConvertFromString(Type targetType, string? value)
    {
        if (!int.TryParse(value, out int idx))
        {
            if (targetType == typeof(RaftId))
                return new RaftId(value);

            if (targetType == typeof(RaftId?))
                return new RaftId(value);
        }

        if (targetType == typeof(RaftId))
            return new RaftId(idx);

        if (targetType == typeof(RaftId?))
            return new RaftId(idx);

        throw new InvalidOperationException("Can only convert to a RaftId");
    }
    protected override string? ConvertToString(object? value)
    {
        if (value == null)
            return null;

        // A RaftId is written as its integer Id when Valid; an invalid one gives null.
        if (value is RaftId raftId)
            return (raftId.Valid ? (int?)raftId.Id : null)?.ToString();

        // A boxed int? is a boxed int at runtime, so both checks accept plain integers.
        if (value is int || value is int?)
            return value.ToString()!;

        throw new InvalidOperationException($"{value?.GetType()} cannot be converted into a {nameof(RaftId)} for querystring use.");
    }
}
