#nullable enable
using System.Collections.Frozen;

namespace Privobex.Configuration;

/// <summary>
/// A store of configuration values by key, as used by a class marked <see cref="ConfigTableAttribute{TSource}"/>.
/// </summary>
public interface IConfigTableSource
{
    static abstract FrozenDictionary<string, string?> GetValues();
    static abstract string? GetValue(string key);
    static abstract void SetValue(string key, string? value);
    static abstract void InvalidateCache();
}
