// Placeholder until the owner's type lands on main.
namespace Privobex.ExecutionEngine;

public sealed class QualifiedName
{
    public QualifiedName(string name, string @namespace = null)
    {
    }
}
