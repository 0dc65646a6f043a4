/*
 * Polls the database on a timer, first after one minute and then every 30 seconds, for executions
 * to start or cancel. Running executions that have a cancel date are told to cancel through their
 * in-memory ActiveExecution. Pending executions that are not canceled are marked as begun,
 * instantiated, registered in a shared static table keyed by execution id, and run as subtasks.
 * Each subtask disposes its execution, makes sure the database row ends up completed, and then
 * removes the id from the table. GetExecution reads the same table from other threads under the
 * same lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.TaskScheduling;

namespace Privobex.Otter.Service.Executions
{
    [DisplayName("Execution Dispatcher")]
    [Description("Monitors the database for pending executions that are ready to run.")]
    internal sealed class ExecutionDispatcherRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// This list is static, so all runner instances and subtasks share it; every access in this
        /// class takes a lock on the list itself.
        /// </summary>
        private static SortedList<int, ActiveExecution> currentExecutions = new SortedList<int, ActiveExecution>();

        public override TimeSpan StartupDelay => new TimeSpan(0, 1, 0);
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, 30);

        public static ActiveExecution GetExecution(int id)
        {
            ActiveExecution execution;
            lock (currentExecutions)
            {
                if (!currentExecutions.TryGetValue(id, out execution))
                    return null;
            }

            return execution;
        }

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var executions = await new Context(false).Executions_GetExecutionsToExecuteOrCancelAsync();

            if (executions.Count == 0)
                return;

            // Cancellation only reaches executions held in this process; when the id is not in the
            // table, instance stays null and nothing happens.
            foreach (var exec in executions.Where(e => e.CanceledOn_Date.HasValue && e.ExecutionRunState_Code == ExecutionRunState.Executing))
            {
                ActiveExecution instance;
                lock (currentExecutions)
                {
                    currentExecutions.TryGetValue(exec.Execution_Id, out instance);
                }

                try
                {
                    instance?.Cancel();
                }
                catch (Exception ex)
                {
                    this.LogError($"Could not cancel execution {exec.Execution_Id}: " + ex.Message, ex);
                }
            }

            var execsToExecute = executions.Where(e => !e.CanceledOn_Date.HasValue && e.ExecutionRunState_Code == ExecutionRunState.Pending);

            await ExtensionsManager.WaitForInitializationAsync();

            foreach (var exec in execsToExecute)
            {
                lock (currentExecutions)
                {
                    // Skips an id that is already running here, so a row still reported as pending
                    // on a later poll is not started twice.
                    if (currentExecutions.ContainsKey(exec.Execution_Id))
                        continue;
                }

                await new Context(false).Executions_BeginExecutionAsync(exec.Execution_Id);

                ActiveExecution instance;

                try
                {
                    instance = await ActiveExecution.CreateAsync(exec);
                }
                catch (Exception ex)
                {
                    this.LogError("Could not initiate execution #" + exec.Execution_Id, ex);
                    // A failed instantiation is completed with Error status right away, because no
                    // subtask exists that would ever close this row.
                    await new Context(false).Executions_CompleteExecutionAsync(exec.Execution_Id, status: ExecutionStatus.Error);
                    continue;
                }

                lock (currentExecutions)
                {
                    currentExecutions.Add(exec.Execution_Id, instance);
                }

                this.StartSubtask(exec.Execution_Id, c => this.ExecuteAsync(exec.Execution_Id, instance, c), instance.Description);
            }
        }

        private async Task ExecuteAsync(int id, ActiveExecution exec, TaskRunnerSubtask<int> context)
        {
            try
            {
                await exec.ExecuteAsync();
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception: " + ex.Message, ex);
                await new Context(false).Executions_CompleteExecutionAsync(id, status: ExecutionStatus.Error);
            }
            finally
            {
                try
                {
                    // Dispose failures are swallowed so that the database cleanup and the removal
                    // from the table below still run.
                    exec.Dispose();
                }
                catch 
                {
                }

                using (var db = new Context())
                {
                    db.BeginTransaction();

                    var e = await db.Executions_GetExecutionAsync(id);
                    // Completes the row only if neither the execution nor the error path above
                    // already did. When the row is gone, e is null, null differs from Completed,
                    // and the completion call is still made.
                    if (e?.ExecutionRunState_Code != ExecutionRunState.Completed)
                    {
                        await db.Executions_CompleteExecutionAsync(id);
                    }

                    db.CommitTransaction();
                }

                lock (currentExecutions)
                {
                    currentExecutions.Remove(id);
                }
            }
        }
    }
}
