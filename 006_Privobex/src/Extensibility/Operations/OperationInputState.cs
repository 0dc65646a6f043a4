#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// The evaluated inputs of one run of an ensure statement; runs with the same inputs have the same hash.
/// </summary>
public sealed class OperationInputState
{
    private readonly SortedDictionary<string, string?> values = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string name, object? value)
    {
        ArgumentNullException.ThrowIfNull(name);
        this.values[name] = value switch
        {
            null => null,
            string s => s,
            System.Collections.IEnumerable e => string.Join("\u001f", e.Cast<object?>()),
            _ => value.ToString()
        };
    }

    public byte[] ComputeHash()
    {
        var text = new StringBuilder();
        foreach (var v in this.values)
            text.Append(v.Key).Append('\u001e').Append(v.Value ?? "\u0000").Append('\u001d');

        return SHA1.HashData(Encoding.UTF8.GetBytes(text.ToString()));
    }
}
