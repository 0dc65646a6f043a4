// Placeholder until the owner's type lands on main.
using System;

namespace Privobex;

public static class AH
{
    public static int? ParseInt(ReadOnlySpan<char> value) => int.TryParse(value, out var result) ? result : null;
    public static string CoalesceString(string value, params string[] values)
    {
        if (!string.IsNullOrEmpty(value))
            return value;
        foreach (var v in values)
        {
            if (!string.IsNullOrEmpty(v))
                return v;
        }
        return null;
    }
}
