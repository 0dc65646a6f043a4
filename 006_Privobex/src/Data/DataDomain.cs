using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// The codes of a data domain class: its public string constants. Names come from the class's own
/// static GetName(string) when it has one, otherwise from the constant's name.
/// </summary>
public static class DataDomain<T>
{
    private static readonly (string Code, string Name)[] entries = typeof(T)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
        .Select(f => ((string)f.GetRawConstantValue()!, f.Name))
        .ToArray();

    private static readonly Func<string, string>? getName =
        typeof(T).GetMethod("GetName", BindingFlags.Public | BindingFlags.Static, [typeof(string)]) is { } m && m.ReturnType == typeof(string)
            ? m.CreateDelegate<Func<string, string>>()
            : null;

    public static IEnumerable<string> GetValues() => entries.Select(e => e.Code);

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="code"/> is not in the domain.</exception>
    public static string GetName(string code)
    {
        foreach (var entry in entries)
        {
            if (entry.Code == code)
                return getName?.Invoke(code) ?? entry.Name;
        }

        throw new ArgumentOutOfRangeException(nameof(code), $"\"{code}\" is not a valid {typeof(T).Name} code.");
    }

    public static void Validate(string code) => _ = GetName(code);
}
