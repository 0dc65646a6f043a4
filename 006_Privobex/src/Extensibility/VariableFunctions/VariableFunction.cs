#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// A function that OtterScript calls by its script alias; its arguments are set on the properties marked
/// <see cref="VariableFunctionParameterAttribute"/> before it is evaluated.
/// </summary>
public abstract class VariableFunction
{
    public abstract RuntimeValue Evaluate(IVariableFunctionContext context);

    /// <summary>
    /// Converts a value a function returns: null is empty text, a list (other than text) is a vector, a map of text keys is
    /// a map, anything else is its text.
    /// </summary>
    protected static RuntimeValue ToRuntimeValue(object? value)
    {
        return value switch
        {
            null => new RuntimeValue(string.Empty),
            RuntimeValue v => v,
            string s => new RuntimeValue(s),
            bool b => new RuntimeValue(b ? "true" : "false"),
            IDictionary d => new RuntimeValue(d.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => ToRuntimeValue(d[k]), StringComparer.OrdinalIgnoreCase)),
            IEnumerable e => new RuntimeValue(e.Cast<object?>().Select(ToRuntimeValue).ToList()),
            IFormattable f => new RuntimeValue(f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)),
            _ => new RuntimeValue(value.ToString())
        };
    }
}
