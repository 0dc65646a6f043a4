/*
 * Exposes the database Configuration table through static get and set methods, and clears the
 * shared cached values on request. Lookups in the full map ignore key case.
 */
using System;
using System.Collections.Frozen;
using Privobex.Configuration;
using Privobex.Otter.Data;

#nullable enable

namespace Privobex.Otter.Configuration;

internal class ConfigSource : IConfigTableSource
{
    public static FrozenDictionary<string, string?> GetValues() => DB.Context.Default.Configuration_GetConfiguration().ToFrozenDictionary(c => c.Key_Name, c => c.Value_Text, StringComparer.OrdinalIgnoreCase);
    public static void SetValue(string key, string? value) => DB.Configuration_SetValue(key, value);
    public static string? GetValue(string key) => DB.Configuration_GetValue(key)?.Value_Text;
    public static void InvalidateCache() => CachedConfigValues.InvalidateCache();
}
