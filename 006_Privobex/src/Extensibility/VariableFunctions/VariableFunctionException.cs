using System;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Raised for a failed variable function, with a message and optionally its cause.
/// </summary>
public sealed class VariableFunctionException : Exception
{
    public VariableFunctionException(string message)
        : base(message)
    {
    }
    public VariableFunctionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
