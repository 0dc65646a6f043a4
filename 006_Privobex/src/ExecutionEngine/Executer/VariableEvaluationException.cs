namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A variable or function in OtterScript text could not be evaluated.
/// </summary>
public sealed class VariableEvaluationException(string message) : ExecutionFailureException(message);
