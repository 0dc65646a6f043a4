#nullable enable
using System.Threading;
using Privobex.Extensibility.Agents;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// What a collecting operation runs against: the agent of the server in context.
/// </summary>
public interface IOperationCollectionContext
{
    Agent Agent { get; }
    CancellationToken CancellationToken { get; }
    int ExecutionId { get; }
    int? ServerId { get; }
    string? ServerName { get; }
    bool Simulation { get; }
}
