using System;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Names a related component for the reference documentation.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SeeAlsoAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}
