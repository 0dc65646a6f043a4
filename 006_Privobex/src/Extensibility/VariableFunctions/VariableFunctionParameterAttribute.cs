using System;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Marks a property that takes the function argument at <see cref="Index"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class VariableFunctionParameterAttribute(int index) : Attribute
{
    public int Index { get; } = index;
    public bool Optional { get; set; }
}
