using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web.PageFree;

/// <summary>
/// An HTML page template with {{Name}} placeholders, filled from the properties of replacement
/// objects: text is written encoded, controls are rendered, and a missing value writes nothing.
/// </summary>
public sealed partial class FauxMasterPage
{
    private readonly string[] parts;

    public FauxMasterPage(string template)
    {
        ArgumentNullException.ThrowIfNull(template);
        this.parts = PlaceholderRegex().Split(template);
    }

    /// <summary>
    /// Loads the template embedded in the assembly under a manifest name that ends with the name.
    /// </summary>
    public static FauxMasterPage LoadResource(Assembly assembly, string name)
    {
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"Template {name} is not embedded in {assembly.GetName().Name}.");

        using var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName));
        return new FauxMasterPage(reader.ReadToEnd());
    }

    public void Render(SlimHtmlTextWriter slimWriter, object replacements, object additionalReplacements = null)
    {
        var writer = slimWriter as HtmlTextWriter ?? new HtmlTextWriter(slimWriter);
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in new[] { replacements, additionalReplacements })
        {
            if (source == null)
                continue;
            foreach (var property in source.GetType().GetProperties())
                values[property.Name] = property.GetValue(source);
        }

        // Split puts the captured placeholder names at the odd positions.
        for (int i = 0; i < this.parts.Length; i++)
        {
            if (i % 2 == 0)
                writer.Write(this.parts[i]);
            else if (values.TryGetValue(this.parts[i], out var value))
                WriteValue(writer, value);
        }

        writer.Flush();
    }

    private static void WriteValue(HtmlTextWriter writer, object value)
    {
        switch (value)
        {
            case null:
                break;
            case ISimpleControl simpleControl:
                simpleControl.WriteHtml(writer);
                break;
            case Control control:
                control.RenderControl(writer);
                break;
            default:
                writer.WriteEncodedText(value.ToString());
                break;
        }
    }

    [GeneratedRegex(@"\{\{(\w+)\}\}")]
    private static partial Regex PlaceholderRegex();
}
