/*
 * Receives service messages and turns them into task runner actions.
 * InitializeAndStartServiceMessengerAsync creates the single instance and must run before
 * RunTaskRunner or a runner status query, since Instance throws until then. In high-availability
 * mode messages arrive through a database queue tied to this node's cluster id. Otherwise, in
 * single-process mode, the in-process queue routes service messages to the same handler. The
 * handler starts runners, answers execution and runner status queries, and restarts the process on
 * request in high-availability mode.
 */
using Privobex.ExecutionEngine;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using Privobex.Otter.Execution;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.TaskRunners;


#nullable disable

namespace Privobex.Otter.Service;

internal sealed class OtterServiceMessengerServer
{
    private static OtterServiceMessengerServer instance;
    private readonly TaskRunnerManager executerManager;
    private readonly DatabaseMessageQueue dbQueue;

    private static OtterServiceMessengerServer Instance => instance ?? throw new InvalidOperationException("OtterServiceMessengerServer has not been successfully initialized.");

    private OtterServiceMessengerServer(TaskRunnerManager executerManager, int? clusterNodeId)
    {
        this.executerManager = executerManager;
        // A cluster node id is only fetched in high-availability mode, so this branch matches that
        // mode.
        if (clusterNodeId != null)
        {
            this.dbQueue = new DatabaseMessageQueue(clusterNodeId.Value, this.HandleMessageAsync);
            this.dbQueue.StartListening();
        }
        else if (RestartMan.SingleProcessMode)
            InternalMessageQueue.Instance.HandleServiceMessage = this.HandleMessageAsync;
    }

    async Task<object> HandleMessageAsync(object message) 
    {
        switch (message)
        {
            case RunExecuterMessage rem:
                // The handler does not wait for the runner, unlike the routine configuration
                // trigger below.
                RunExecuter(rem.Name, rem.Arguments);
                break;
            case GetExecutionStatusMessage msg:
                // Status replies go back to the sender; every other case returns null.
                return HandleGetExecutionStatus(msg);
            case GetExecuterStatusMessage msg:
                return HandleGetExecuterStatus(msg);
            case RestartServiceMessage rsm:
                // Restart requests are ignored outside high-availability mode.
                if (OtterConfig.Service.HighAvailabilityMode) 
                {
                    RestartMan.RestartProcess();
                }
                break;
            case TriggerRoutineConfigurationRunnerMessage:
                // The message itself is passed as the runner's arguments, and the handler waits
                // until that run completes.
                await this.RunExecuterAndWaitAsync("Routine Configuration", message);
                break;
        }
        return null;
    }

    public static async System.Threading.Tasks.Task InitializeAndStartServiceMessengerAsync(TaskRunnerManager executerManager)
    {
        int? clusterNodeId = null;
        if (OtterConfig.Service.HighAvailabilityMode)
            clusterNodeId = await ClusterNodeConfiguration.GetOrUpdateServiceId(false).ConfigureAwait(false);
        instance = new OtterServiceMessengerServer(executerManager, clusterNodeId);
    }

    public static void RunTaskRunner(string executerName, object arguments = null) => Instance.RunExecuter(executerName, arguments);
    /// <summary>
    /// The returned task is discarded, so RunTaskRunner returns before the runner finishes.
    /// </summary>
    private void RunExecuter(string executerName, object arguments) => this.executerManager.RunOnceAsync(executerName, arguments);
    private Task RunExecuterAndWaitAsync(string executerName, object arguments) => this.executerManager.RunOnceAsync(executerName, arguments);

    private static ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
    {
        try
        {
            // Returns null when no execution with that id is found or when the lookup or status
            // read throws.
            return ExecutionDispatcherRunner.GetExecution(message.ExecutionId)?.GetStatus();
        }
        catch
        {
            return null;
        }
    }
    private static TaskRunnerStatus[] HandleGetExecuterStatus(GetExecuterStatusMessage message)
    {
        // Copies the manager's status sequence into an array for the reply.
        return [.. Instance.executerManager.GetStatus()];
    }
}
