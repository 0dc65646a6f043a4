/*
 * Execution failure raised when an operation runs without a server context set by a "for server"
 * block.
 */
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Service.PlanExecuter;

internal sealed class AgentRequiredException : ExecutionFailureException
{
    public AgentRequiredException() : base("This operation requires a valid server context. Use a \"for server ...\" block to set the server context.") { }
}
