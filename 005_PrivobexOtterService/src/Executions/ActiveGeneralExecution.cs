/*
 * Runs one non-script general execution. The persisted configuration XML of the execution row is
 * turned into a GeneralExecution, which is run with a context holding the execution id, a
 * cancellation token and a scoped log. Any exception from deserializing or running is written to
 * the execution log, not rethrown. The log is then flushed, and the execution is marked complete
 * in the database in every case. Cancel only signals the token, so stopping depends on the general
 * execution watching it.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Execution;
using Privobex.Otter.Extensibility;
using Privobex.Otter.GeneralExecutions;
using Privobex.Serialization;

namespace Privobex.Otter.Service.Executions;

internal sealed class ActiveGeneralExecution : ActiveExecution
{
    private readonly Executions_Extended exec;
    private readonly CancellationTokenSource tokenSource = new();

    public ActiveGeneralExecution(Executions_Extended exec)
    {
        this.exec = exec;
    }

    public override string Description => this.exec.ExecutionType_Name;

    /// <summary>
    /// No progress is reported; callers always get an empty status.
    /// </summary>
    public override ActiveExecutionStatus GetStatus() => new();

    public override void Cancel()
    {
        this.tokenSource?.Cancel();
    }

    protected override async Task ExecuteInternalAsync()
    {
        try
        {
            // The outer finally still completes the execution even if creating the log throws.
            using var logger = ScopedExecutionLog.Create(this.exec.Execution_Id);
            try
            {
                var generalExec = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(this.exec.Execution_Configuration, true);
                await generalExec.ExecuteAsync(new Context(this.exec.Execution_Id, this.tokenSource.Token, logger));
            }
            catch (Exception ex)
            {
                LogSink.LogError(logger, "Unhandled exception: " + ex.ToString());
            }
            finally
            {
                // All pending log output is flushed before the database completion below, so the
                // execution is not marked done with its log unfinished.
                await logger.CompleteAllAsync();
            }
        }
        finally
        {
            // Passes null for both the second and third arguments, so no status is recorded here.
            await DB.Executions_CompleteExecutionAsync(this.exec.Execution_Id, null, null);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposed before the base cleanup. Cancel after disposal would throw, since the null
        // check only guards against a null field.
        this.tokenSource.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Immutable holder passed to GeneralExecution.ExecuteAsync.
    /// </summary>
    private sealed class Context : IGeneralExecutionContext
    {
        public Context(int executionId, CancellationToken cancellationToken, ScopedExecutionLog log)
        {
            this.ExecutionId = executionId;
            this.CancellationToken = cancellationToken;
            this.Log = log;
        }

        public int ExecutionId { get; }
        public CancellationToken CancellationToken { get; }
        public ScopedExecutionLog Log { get; }
    }
}
