/*
 * Polls the database for manual-mode executions in the Executing run state and runs each one as a
 * background task keyed by its execution id. ExecuteAsync finds the candidates and skips any id
 * whose task is still running, so an execution seen again on a later pass is not started a second
 * time. PerformExecution opens a log scope, rebuilds the ManualExecution from its persisted XML
 * configuration, runs it with a Context holding the id and logger, and marks the execution
 * complete in a finally block whatever the outcome.
 */
namespace Privobex.Otter.Service.General
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Privobex.Diagnostics;
    using Privobex.Otter.Data;
    using Privobex.Otter.Data.Domains;
    using Privobex.Otter.Data.Tables;
    using Privobex.Otter.ManualExecutions;
    using Privobex.Serialization;
    using Privobex.TimedExecuter;

    /// <summary>
    /// Monitors database for manual executions ready to start.
    /// </summary>
    internal sealed class ManualExecutionTimedExecuter : Privobex.TimedExecuter.TimedExecuterBase
    {
        public override bool AllowTrigger => true;

        protected override int Throttle => 60;

        public static void Run()
        {
            OtterWeb.RunExecuter("ManualExecutionTimedExecuter");
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            this.LogDebug("Checking for manual executions to run...");

            var db = new DB.Context(false);

            // Only rows in the Executing run state with Manual mode are returned; the null
            // arguments are passed as they stand.
            var executions = await db.Executions_GetExecutionsAsync(
                null,
                ExecutionRunState.Executing,
                null,
                ExecutionMode.Manual
            ).ConfigureAwait(false);

            if (executions.Count == 0)
            {
                this.LogDebug("No manual executions need to be started.");
                return;
            }
            else if (executions.Count == 1)
            {
                this.LogDebug("1 manual execution is ready to run.");
            }
            else
            {
                this.LogDebug(executions.Count + " manual executions are ready to run.");
            }

            foreach (var exec in executions)
            {
                // The execution id is the task key, so this check and StartBackgroundTask together
                // keep one running task per execution.
                if (!this.IsTaskRunning(exec.Execution_Id))
                    this.StartBackgroundTask(exec.Execution_Id, context => PerformExecution(context, exec), $"Performing {exec.ManualExecutionType_Name} execution");
            }
        }

        private static async Task PerformExecution(BackgroundTaskContext<int> context, Executions_Extended exec)
        {
            try
            {
                // The log scope row is created first because its id is needed to build the
                // ManualExecutionLogScope below.
                int executionLogId = DB.Executions_CreateLogScope(exec.Execution_Id, new byte[0], null, DateTime.UtcNow, null).Value;

                using (var logger = new ManualExecutionLogScope(exec.Execution_Id, executionLogId))
                {
                    try
                    {
                        var mex = (ManualExecution)Persistence.DeserializeFromPersistedObjectXml(exec.ManualExecution_Configuration);
                        // The context gets CancellationToken.None, not a token from the background
                        // task context.
                        await mex.ExecuteAsync(new Context(exec.Execution_Id, CancellationToken.None, logger)).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Errors from deserializing or running are written to the execution's own
                        // log and not rethrown, so the scope is disposed normally.
                        logger.LogError($"Unhandled exception: {ex}");
                    }
                }
            }
            finally
            {
                // Runs even if creating the log scope throws, so a started execution is always
                // completed and leaves the Executing state.
                DB.Executions_CompleteExecution(exec.Execution_Id, DateTime.UtcNow, null, null);
            }
        }

        /// <summary>
        /// Bundles the id, token and logger handed to ManualExecution.ExecuteAsync.
        /// </summary>
        private sealed class Context : IManualExecutionContext
        {
            public Context(int executionId, CancellationToken cancellationToken, ManualExecutionLogScope log)
            {
                this.ExecutionId = executionId;
                this.CancellationToken = cancellationToken;
                this.Log = log;
            }

            public int ExecutionId { get; }
            public CancellationToken CancellationToken { get; }
            public ManualExecutionLogScope Log { get; }
        }
    }
}
