/*
 * Polls the database every 30 seconds on every node, not just the primary, for executions to
 * cancel or start. Running executions are tracked in a static sorted list keyed by execution id,
 * and each access locks that list so GetExecution can be called from other threads. A new
 * execution is marked begun in the database, created, registered, then run as a subtask.
 * ExecuteAsync disposes it, completes its record in a transaction, adds failure notifications for
 * recurring jobs, and finally removes it from the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Service.Executions;

namespace Privobex.Otter.Service.TaskRunners;

[DisplayName("Execution Dispatcher")]
[Description("Monitors the database for pending executions that are ready to run.")]
internal sealed class ExecutionDispatcherRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// Static, so it is shared by every instance of the runner; each read or write happens under a
    /// lock on the list itself.
    /// </summary>
    private static readonly SortedList<int, ActiveExecution> currentExecutions = [];

    public override TimeSpan TimedInterval => TimeSpan.FromSeconds(30);
    /// <summary>
    /// Any node may dispatch; in high availability mode the query is instead scoped to this node's
    /// service id.
    /// </summary>
    public override bool ExecuteOnlyWhenPrimary => false;

    public static ActiveExecution? GetExecution(int id)
    {
        lock (currentExecutions)
            return currentExecutions.TryGetValue(id, out var ae) ? ae : null;
    }

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        var executions = await GetExecutionsToExecuteOrCancelAsync();

        if (executions.Count > 0)
        {
            // A row is cancelled only when it has a cancel date and state "X", and run only when
            // it has no cancel date and state "P"; rows matching neither are left alone this
            // cycle.
            var toCancel = executions.Where(e => e.CanceledOn_Date != null && e.ExecutionRunState_Code == "X");
            var toRun = executions.Where(e => e.CanceledOn_Date == null && e.ExecutionRunState_Code == "P");

            foreach (var e in toCancel)
            {
                ActiveExecution? inst;
                // The lookup happens under the lock but Cancel runs outside it; an execution not
                // tracked on this node yields null and is skipped.
                lock (currentExecutions)
                    inst = currentExecutions.GetValueOrDefault(e.Execution_Id);

                try
                {
                    inst?.Cancel();
                }
                catch (Exception ex)
                {
                    this.LogError($"Could not cancel execution {e.Execution_Id}: {ex.Message}", ex);
                }
            }

            // Extensions must finish initializing before any execution object is created.
            await ExtensionsManager.WaitForInitializationAsync();

            foreach (var exec in toRun)
            {
                lock (currentExecutions)
                {
                    // An id that is already tracked is skipped, so a row still reported on the
                    // next poll is not started a second time.
                    if (currentExecutions.ContainsKey(exec.Execution_Id))
                        continue;
                }

                // The row is marked begun before creation, so a creation failure below must close
                // it again with status "E".
                await DB.Executions_BeginExecutionAsync(exec.Execution_Id);
                ActiveExecution instance;
                try
                {
                    instance = await ActiveExecution.CreateAsync(exec);
                }
                catch (Exception ex)
                {
                    this.LogError("Could not initiate execution #" + exec.Execution_Id, ex);
                    await DB.Executions_CompleteExecutionAsync(exec.Execution_Id, null, "E");
                    continue;
                }

                // Registered before the subtask starts, so the cleanup in ExecuteAsync finds the
                // entry it removes.
                lock (currentExecutions)
                    currentExecutions.Add(exec.Execution_Id, instance);

                this.StartSubtask(exec.Execution_Id, c => ExecuteAsync(exec.Execution_Id, instance, c), instance.Description);
            }
        }
    }
    private async Task<IList<Executions_Extended>> GetExecutionsToExecuteOrCancelAsync()
    {
        if (OtterConfig.Service.HighAvailabilityMode)
        {
            var serviceId = await ClusterNodeConfiguration.GetOrUpdateServiceId();
            // Without a service id this node fetches nothing for this cycle.
            if (serviceId == null)
                return [];

            return await DB.Executions_GetExecutionsToExecuteOrCancelAsync(serviceId);
        }

        return await DB.Executions_GetExecutionsToExecuteOrCancelAsync();
    }
    private static async Task ExecuteAsync(int id, ActiveExecution exec, SubtaskContext context)
    {
        try
        {
            try
            {
                await exec.ExecuteAsync();
            }
            catch (Exception ex)
            {
                // The execution's own exception is logged and its row completed with status "E";
                // for recurring job executions a notification with the message, stack trace and a
                // log link is also added.
                context.LogError($"Unhandled exception: {ex.Message}", ex);
                await DB.Executions_CompleteExecutionAsync(id, null, "E");

                if (exec is ActiveJobExecution aje && aje.Job.Recurring_Indicator == true)
                    DB.Notifications_AddNotification(
                        $"Job \"{exec.Description}\" Failed",
                        $"The job \"{exec.Description}\" failed due to an error:\n\n{ex.Message}\n{ex.StackTrace}\n\n" +
                            $"<a href=\"/executions/execution-details?ExecutionId={id}&NoAutoRedirect=y\" target=\"_blank\">View failed execution log</a>"
                    );
            }
        }
        finally
        {
            try
            {
                // Dispose errors are swallowed so the database cleanup and list removal below
                // still run.
                exec.Dispose();
            }
            catch
            {
            }

            using (var tran = new DB.Context())
            {
                tran.BeginTransaction();

                var e = await tran.Executions_GetExecutionAsync(id);

                // Completes the row unless its state is already "C"; a missing row (null) also
                // takes this branch.
                if (e?.ExecutionRunState_Code != "C")
                    await tran.Executions_CompleteExecutionAsync(id);

                // A failed execution of a recurring job gets a notification showing its last run
                // date.
                if (e?.Job_Id != null && e.ExecutionType_Code == "J" && e.ExecutionStatus_Code == "E")
                {
                    var job = await tran.Jobs_GetJobAsync(e.Job_Id);
                    if (job.Recurring_Indicator == true)
                    {
                        Data.DB.Notifications_AddNotification(
                            $"Job \"{job.Job_Name}\" Failed",
                            $"The job \"{job.Job_Name}\" did not complete successfully on {e.LastRun_Date:F}.\n\n" +
                                $"<a href=\"/executions/execution-details?ExecutionId={id}&NoAutoRedirect=y\" target=\"_blank\">View failed execution log</a>"
                        );
                    }
                }

                tran.CommitTransaction();
            }

            // Removal comes last, so the id stays tracked, and is not redispatched, until the
            // transaction has committed.
            lock (currentExecutions)
                currentExecutions.Remove(id);
        }
    }
}
