/*
 * Every 30 seconds, on every node and not only the primary, reads from the database the executions
 * to run or cancel, cancels the canceled ones running in this process, and starts the pending ones
 * as subtasks. A static map from execution id to ActiveExecution records what this process is
 * running. RunAsync adds to the map and the ExecuteAsync subtask removes from it once the database
 * row is completed. Every access to the map takes a lock on the map itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Service.Executions;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Execution Dispatcher")]
    [Description("Monitors the database for pending executions that are ready to run.")]
    internal sealed class ExecutionDispatcherRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Static, so it is shared by all instances of this runner. Ids are kept here from creation
        /// until the subtask's cleanup, and this is what stops a pending execution from being
        /// started twice.
        /// </summary>
        private static readonly SortedList<int, ActiveExecution> currentExecutions = new SortedList<int, ActiveExecution>();

        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(30);
        /// <summary>
        /// False lets this dispatcher run on secondary nodes too, so the failover runner does not
        /// start or stop it.
        /// </summary>
        public override bool ExecuteOnlyWhenPrimary => false;

        /// <summary>
        /// Returns null when the id is not running in this process.
        /// </summary>
        public static ActiveExecution GetExecution(int id)
        {
            lock (currentExecutions)
            {
                return currentExecutions.TryGetValue(id, out var value) ? value : null;
            }
        }

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var executions = await this.GetExecutionsToExecuteOrCancelAsync();
            if (executions.Count == 0)
                return;

            // Rows matching neither filter are ignored. Both queries are lazy, so each foreach
            // enumerates the list again.
            var canceledExecs = executions.Where(e => e.CanceledOn_Date.HasValue && e.ExecutionRunState_Code == "X");
            var pendingExecs = executions.Where(e => !e.CanceledOn_Date.HasValue && e.ExecutionRunState_Code == "P");

            foreach (var exec in canceledExecs)
            {
                ActiveExecution instance;
                lock (currentExecutions)
                {
                    // Only an execution running in this process can be canceled here. For any
                    // other id the instance is null and the canceled row is skipped.
                    instance = currentExecutions.GetValueOrDefault(exec.Execution_Id);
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

            // Waits for extensions to initialize before any execution is created, though
            // cancellations above go ahead without waiting.
            await ExtensionsManager.WaitForInitializationAsync();

            foreach (var exec in pendingExecs)
            {
                lock (currentExecutions)
                {
                    // An id still in the map is still running from an earlier poll, so the pending
                    // row is not started again.
                    if (currentExecutions.ContainsKey(exec.Execution_Id))
                        continue;
                }

                // The row is marked as begun before the instance is built, so a failed build below
                // is completed with state "E".
                await DB.Executions_BeginExecutionAsync(exec.Execution_Id);

                ActiveExecution instance;
                try
                {
                    instance = await ActiveExecution.CreateAsync(exec);
                }
                catch (Exception ex)
                {
                    this.LogError("Could not initiate execution #" + exec.Execution_Id, ex);
                    await DB.Executions_CompleteExecutionAsync(exec.Execution_Id, defaultCompletedDate: null, "E");
                    continue;
                }

                lock (currentExecutions)
                {
                    currentExecutions.Add(exec.Execution_Id, instance);
                }

                // The subtask is keyed by execution id and uses the instance's description as its
                // label.
                this.StartSubtask(exec.Execution_Id, c => ExecuteAsync(exec.Execution_Id, instance, c), instance.Description);
            }
        }

        private async Task<IList<Executions_Extended>> GetExecutionsToExecuteOrCancelAsync()
        {
            // In high availability mode, rows are fetched for this node's server id only. With no
            // id, an empty list is returned and this poll does nothing.
            if(OtterConfig.Service.HighAvailabilityMode)
            {
                var serverId = await ClusterNodeConfiguration.GetOrUpdateId("S");
                if (serverId == null)
                    return PrivobexLib.EmptyArray<Executions_Extended>();

                return await DB.Executions_GetExecutionsToExecuteOrCancelAsync(serverId);
            }
            else
            {
                return await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null);
            }
        }
        private static async Task ExecuteAsync(int id, ActiveExecution exec, TaskRunnerSubtask<int> context)
        {
            try
            {
                await exec.ExecuteAsync();
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception: " + ex.Message, ex);
                await DB.Executions_CompleteExecutionAsync(id, defaultCompletedDate: null, "E");
            }
            finally
            {
                // Dispose errors are swallowed so that completion and removal from the map still
                // run.
                try { exec.Dispose(); } catch { }
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();
                    var e = await db.Executions_GetExecutionAsync(id);
                    // The read and the conditional completion share one transaction, so a row that
                    // is not yet "C", including an "E" set above, is completed once with a null
                    // state code.
                    if (e?.ExecutionRunState_Code != "C")
                    {
                        await db.Executions_CompleteExecutionAsync(id, defaultCompletedDate: null, executionRunState_Code: null);
                    }

                    db.CommitTransaction();
                }

                // The id is removed only after the row is completed, so a later poll cannot
                // restart it in between.
                lock (currentExecutions)
                {
                    currentExecutions.Remove(id);
                }
            }
        }
    }
}
