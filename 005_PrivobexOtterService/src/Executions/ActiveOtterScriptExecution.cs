/*
 * Hosts an OtterScript executer as an active execution, passing through its cancellation, status
 * and log messages. After the run, successful or not, it marks the execution complete in one
 * database transaction, unless its run state code is already "C", and then releases every resource
 * pool held by the execution. Subclasses can override ExecuteInternalAsync and call this one for
 * the shared completion handling.
 */
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Data;
using Privobex.Otter.Execution;
using Privobex.Otter.Execution.ResourcePools;
using Privobex.Otter.Service.PlanExecuter;

namespace Privobex.Otter.Service.Executions;

internal class ActiveOtterScriptExecution : ActiveExecution, ILogSink
{
    public ActiveOtterScriptExecution(OtterScriptExecuter executer, string description)
    {
        this.Executer = executer;
        this.Description = description;
    }

    public override string Description { get; }
    protected OtterScriptExecuter Executer { get; }

    public override void Cancel()
    {
        this.Executer.Cancel();
    }

    protected override async Task ExecuteInternalAsync()
    {
        // Stays null if RunAsync throws, so the execution is then completed with no status.
        string? status = null;

        try
        {
            (_, status) = await this.Executer.RunAsync();
        }
        finally
        {
            using (var db = new DB.Context())
            {
                db.BeginTransaction();

                var plan = await db.Executions_GetExecutionAsync(this.Executer.ExecutionId);
                // A missing row gives null here, which is not "C", so completion is still
                // attempted; reading and completing happen in one transaction.
                if (plan?.ExecutionRunState_Code != "C")
                {
                    await db.Executions_CompleteExecutionAsync(this.Executer.ExecutionId, null, status);
                }

                db.CommitTransaction();
            }

            // Runs after the commit, whether or not this method completed the row.
            ResourcePoolManager.Instance.ReleaseAllForExecution(this.Executer.ExecutionId);
        }
    }

    public override ActiveExecutionStatus GetStatus()
    {
        var status = this.Executer.GetStatus();
        // With no executer status, an empty status is returned instead of HTML and a percentage.
        if (status != null)
        {
            var html = OperationStatus.GetOperationStatusHtml(status);
            return new ActiveExecutionStatus(html, status.PercentComplete);
        }
        else
        {
            return new ActiveExecutionStatus();
        }
    }

    public void Log(IMessage message)
    {
        this.Executer.Log(message);
    }
}
