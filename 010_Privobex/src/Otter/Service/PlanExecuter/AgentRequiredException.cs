/*
 * Execution failure raised when an operation needs a server context but none is set, pointing
 * users to a for-server block.
 */
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class AgentRequiredException : ExecutionFailureException
    {
        public AgentRequiredException()
            : base("This operation requires a valid server context. Use a \"for server ...\" block to set the server context.")
        {
        }
    }
}
