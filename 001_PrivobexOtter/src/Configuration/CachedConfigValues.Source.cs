using System.Collections.Frozen;
using Privobex.Configuration;

namespace Privobex.Otter.Configuration;

internal static partial class CachedConfigValues
{
    private static FrozenDictionary<string, string?> ReadValues<TSource>() where TSource : IConfigTableSource => TSource.GetValues();
    private static void WriteValue<TSource>(string key, string? value) where TSource : IConfigTableSource => TSource.SetValue(key, value);
}
