namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A variable that the execution host supplies, such as a configuration variable.
/// </summary>
public interface IRuntimeVariable
{
    RuntimeVariableName Name { get; }
    RuntimeValue GetValue();
}
