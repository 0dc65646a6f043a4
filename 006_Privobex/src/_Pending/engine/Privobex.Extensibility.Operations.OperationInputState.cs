// Placeholder until the owner's type lands on main.
#nullable enable
namespace Privobex.Extensibility.Operations;

public sealed class OperationInputState
{
    public void Add(string name, object? value)
    {
    }
}
