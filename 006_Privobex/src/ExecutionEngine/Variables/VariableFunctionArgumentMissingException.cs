#nullable enable
using System;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// A variable function was called without a value for a required parameter.
/// </summary>
public sealed class VariableFunctionArgumentMissingException(string argumentName)
    : Exception($"Missing required argument \"{argumentName}\".");
