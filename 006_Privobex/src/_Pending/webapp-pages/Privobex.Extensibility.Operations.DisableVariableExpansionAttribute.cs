// Placeholder until the owner's type lands on main.
namespace Privobex.Extensibility.Operations;

[System.AttributeUsage(System.AttributeTargets.Property)]
public sealed class DisableVariableExpansionAttribute : System.Attribute
{
}
