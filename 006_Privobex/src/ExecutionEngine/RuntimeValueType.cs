namespace Privobex.ExecutionEngine;

/// <summary>
/// The kind of an OtterScript value, named by the sigil of its variable: $ scalar, @ vector, % map.
/// </summary>
public enum RuntimeValueType
{
    Scalar,
    Vector,
    Enumerable = Vector,
    Map
}
