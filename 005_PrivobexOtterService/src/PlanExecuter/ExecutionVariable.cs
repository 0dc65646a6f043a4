/*
 * Holds a named runtime value; the constructor rejects a null name and any value whose type
 * differs from the type the name declares, and afterwards the value can only be read.
 */
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Service.PlanExecuter;

internal sealed class ExecutionVariable : IRuntimeVariable
{
    private RuntimeValue value;

    public ExecutionVariable(RuntimeVariableName name, RuntimeValue value)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (name.Type != value.ValueType) throw new ArgumentException("Invalid variable value type.");
        this.Name = name;
        this.value = value;
    }

    public RuntimeVariableName Name { get; }

    public RuntimeValue GetValue() => this.value;
}
