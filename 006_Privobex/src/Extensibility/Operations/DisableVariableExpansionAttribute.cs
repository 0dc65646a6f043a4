namespace Privobex.Extensibility.Operations;

/// <summary>
/// Applies to properties only.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Property)]
public sealed class DisableVariableExpansionAttribute : System.Attribute
{
}
