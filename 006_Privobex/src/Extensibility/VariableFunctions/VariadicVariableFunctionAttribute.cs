using System;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Marks a function that takes any number of trailing arguments, gathered into the named property.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public sealed class VariadicVariableFunctionAttribute(string variadicPropertyName) : Attribute
{
    public string VariadicPropertyName { get; } = variadicPropertyName;
}
