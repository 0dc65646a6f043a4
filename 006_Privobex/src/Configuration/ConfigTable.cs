#nullable enable
using System.Collections.Frozen;

namespace Privobex.Configuration;

/// <summary>
/// Reads and writes the values of an <see cref="IConfigTableSource"/>.
/// </summary>
public static class ConfigTable
{
    public static FrozenDictionary<string, string?> ReadValues<TSource>() where TSource : IConfigTableSource => TSource.GetValues();
    public static void WriteValue<TSource>(string key, string? value) where TSource : IConfigTableSource => TSource.SetValue(key, value);
}
