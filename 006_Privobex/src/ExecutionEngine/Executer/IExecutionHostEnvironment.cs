#nullable enable
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// What an <see cref="ExecuterThread"/> leaves to the program that runs a script: executing
/// operations, switching contexts, log scopes, and the variables and templates defined outside
/// the script.
/// </summary>
public interface IExecutionHostEnvironment
{
    object? DefaultExternalContext { get; }

    ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope? parent);
    IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context);
    Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context);

    /// <summary>
    /// Returns the external context for a for block, or <see cref="ExecuterThread.SkipToken"/> to
    /// skip the block.
    /// </summary>
    Task<object?> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext);

    Task<NamedTemplate?> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context);
    Task<IRuntimeVariable?> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context);
}
