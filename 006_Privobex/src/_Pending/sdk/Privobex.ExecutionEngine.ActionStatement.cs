// Placeholder until the owner's type lands on main.
using System.Collections.Generic;

namespace Privobex.ExecutionEngine;

public sealed class ActionStatement
{
    public ActionStatement(QualifiedName actionName, IDictionary<string, string> arguments, IEnumerable<string> positionalArguments, IDictionary<string, RuntimeVariableName> outArguments)
    {
    }

    public IReadOnlyDictionary<string, string> Arguments { get; }
    public IReadOnlyList<string> PositionalArguments { get; }
}
