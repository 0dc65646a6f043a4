#nullable enable
using System;
using System.Collections.Generic;

namespace Privobex.ExecutionEngine;

/// <summary>
/// Compares OtterScript symbols (operation, function and template names), which ignore case.
/// </summary>
public sealed class OtterScriptSymbolComparer : IEqualityComparer<string?>
{
    private OtterScriptSymbolComparer()
    {
    }

    public static OtterScriptSymbolComparer Instance { get; } = new();

    public bool Equals(string? x, string? y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
}
