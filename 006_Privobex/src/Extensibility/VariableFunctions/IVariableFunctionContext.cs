using System.Threading;

namespace Privobex.Extensibility.VariableFunctions;

/// <summary>
/// Where a variable function is evaluated: the project, environment and server in context, when there are any.
/// </summary>
public interface IVariableFunctionContext
{
    int? ProjectId { get; }
    int? EnvironmentId { get; }
    int? ServerId { get; }
    CancellationToken CancellationToken { get; }
}
