#nullable enable
using System;
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Installer;

/// <summary>
/// Options chosen on the installer's pages or given on the command line as /Name=value or --Name=value.
/// </summary>
public abstract class InstallerOptions
{
    public bool Silent { get; set; }
    public string? UpgradeFromVersion { get; set; }

    public void Parse(string[] args)
    {
        foreach (var arg in args)
        {
            var text = arg.TrimStart('-', '/');
            var eq = text.IndexOf('=');
            var name = eq < 0 ? text : text[..eq];
            var property = this.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"Unknown option: {arg}");
            var value = eq < 0 ? "true" : text[(eq + 1)..];
            property.SetValue(this, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
        }
    }
}
