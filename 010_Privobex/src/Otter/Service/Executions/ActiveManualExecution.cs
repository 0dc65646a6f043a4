/*
 * Runs one manual execution: the persisted XML configuration is turned into a ManualExecution and
 * run with a context that carries the execution id, a cancellation token and a scoped log. Any
 * exception is written to that log instead of being thrown, and the log is then flushed. The
 * execution row is marked complete in the database whether or not anything failed. Cancel signals
 * the token that was handed to the running code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.ManualExecutions;
using Privobex.Serialization;

namespace Privobex.Otter.Service.Executions
{
    internal sealed class ActiveManualExecution : ActiveExecution
    {
        private readonly Executions_Extended exec;
        private readonly CancellationTokenSource tokenSource = new CancellationTokenSource();

        public ActiveManualExecution(Executions_Extended exec)
        {
            this.exec = exec;
        }

        public override string Description => this.exec.ManualExecutionType_Name;

        /// <summary>
        /// Reports no progress details; both status values are passed as null.
        /// </summary>
        public override Execution.ActiveExecutionStatus GetStatus() => new Execution.ActiveExecutionStatus(null, null);

        public override void Cancel() => this.tokenSource?.Cancel();

        protected override async Task ExecuteInternalAsync()
        {
            try
            {
                using (var logger = Execution.ScopedExecutionLog.Create(this.exec.Execution_Id))
                {
                    try
                    {
                        // The cast throws if the XML holds some other type, and the catch below
                        // logs that failure like any other error.
                        var manualExec = (ManualExecution)Persistence.DeserializeFromPersistedObjectXml(this.exec.ManualExecution_Configuration);

                        await manualExec.ExecuteAsync(new Context(this.exec.Execution_Id, this.tokenSource.Token, logger));
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Unhandled exception: " + ex);
                    }
                    finally
                    {
                        await logger.CompleteAllAsync();
                    }
                }
            }
            finally
            {
                // This outer finally records completion even when creating or flushing the log
                // throws, so the row is not left executing.
                await new Data.DB.Context(false).Executions_CompleteExecutionAsync(this.exec.Execution_Id);
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.tokenSource.Dispose();
            base.Dispose(disposing);
        }

        private sealed class Context : IManualExecutionContext
        {
            public Context(int executionId, CancellationToken cancellationToken, Privobex.Otter.Execution.ScopedExecutionLog log)
            {
                this.ExecutionId = executionId;
                this.CancellationToken = cancellationToken;
                this.Log = log;
            }

            public int ExecutionId { get; }
            public CancellationToken CancellationToken { get; }
            public Privobex.Otter.Execution.ScopedExecutionLog Log { get; }
        }
    }
}
