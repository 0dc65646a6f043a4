// Placeholder until the owner's type lands on main.
using System.Collections.Generic;

namespace Privobex.ExecutionEngine;

public readonly struct RuntimeValue
{
    public RuntimeValue(string value)
    {
    }
    public RuntimeValue(IEnumerable<RuntimeValue> values)
    {
    }
    public RuntimeValue(IReadOnlyDictionary<string, RuntimeValue> values)
    {
    }

    public static implicit operator RuntimeValue(string value) => new(value);
}
