/*
 * Holds one variable value shared between the caller and a nested script; reads fall back to the
 * default value when nothing is held.
 */
using System;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Extensions.Operations.OtterScript;

internal sealed class NestedRuntimeVariable(RuntimeVariableName name, RuntimeValue? initialValue = null) : ISettableRuntimeVariable
{
    private readonly object syncLock = new();
    private RuntimeValue? value = initialValue;

    public RuntimeVariableName Name { get; } = name;

    public RuntimeValue GetValue() => this.value ?? default;

    public void SetValue(RuntimeValue value)
    {
        lock (this.syncLock)
        {
            // Once a value is held, later values must keep its type; the first assignment sets it.
            if (this.value != null && value.ValueType != this.value.Value.ValueType)
                throw new ArgumentException($"Cannot assign a {value.ValueType} value to a {this.value.Value.ValueType} variable.");

            this.value = value;
        }
    }
}
