namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host variable that a script may assign, e.g. an output variable of a nested script.
/// </summary>
public interface ISettableRuntimeVariable : IRuntimeVariable
{
    void SetValue(RuntimeValue value);
}
