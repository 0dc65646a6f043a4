// Placeholder until the owner's type lands on main.
using System.Collections.Frozen;

namespace Privobex.Configuration;

/// <summary>
/// A store of configuration values, used through its static members.
/// </summary>
public interface IConfigTableSource
{
    static abstract FrozenDictionary<string, string?> GetValues();
    static abstract string? GetValue(string key);
    static abstract void SetValue(string key, string? value);
    static abstract void InvalidateCache();
}
