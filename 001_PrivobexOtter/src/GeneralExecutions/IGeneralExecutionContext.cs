using System.Threading;
using Privobex.Otter.Execution;

namespace Privobex.Otter.GeneralExecutions
{
    /// <summary>
    /// Context handed to a general execution, giving its ID, cancellation and scoped log.
    /// </summary>
    public interface IGeneralExecutionContext
    {
        /// <summary>
        /// Gets the ID of this execution.
        /// </summary>
        int ExecutionId { get; }

        /// <summary>
        /// Gets the cancellation token that is canceled when the <see cref="Jobs.GeneralExecutionJob"/> job is canceled.
        /// </summary>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Gets the log of this execution.
        /// </summary>
        ScopedExecutionLog Log { get; }
    }
}
