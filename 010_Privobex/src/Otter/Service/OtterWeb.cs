/*
 * A static hub that creates a server-side messenger on an endpoint, registers one handler per
 * incoming message type and starts it. The handlers clear the config cache, run named task
 * runners, report runner or execution status, cancel executions, or refresh the log keep-alive in
 * PipeMessenger. InitializeAndStartServiceMessenger must be called before SendMessage or
 * RunExecuter, because both read the fields it sets.
 */
using System;
using System.Collections.Generic;
using Privobex.Diagnostics;
using Privobex.Messaging;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Execution;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.Executions;

namespace Privobex.Otter.Service
{
    internal static class OtterWeb
    {
        private static ServiceMessenger messenger;
        private static TaskRunnerManager ExecuterManager;

        /// <summary>
        /// Every handler is added before Start, so all message types have handlers before the
        /// messenger starts.
        /// </summary>
        public static void InitializeAndStartServiceMessenger(string endpoint, TaskRunnerManager executerManager)
        {
            ExecuterManager = executerManager;

            messenger = ServiceMessenger.CreateServer(endpoint);

            messenger.AddHandler<ReapplyConfigurationMessage>(HandleReapplyConfiguration);
            messenger.AddHandler<RunExecuterMessage>(HandleRunExecuter);
            messenger.AddHandler<RoutineConfigurationTimedExecuterMessage>(HandleRoutineConfigurationTimedExecuter);
            messenger.AddHandler<EnableServiceLoggingMessage>(HandleEnableServiceLogging);
            messenger.AddHandler<GetExecuterStatusMessage, IReadOnlyCollection<TaskRunnerStatus>>(HandleGetExecuterStatus);
            messenger.AddHandler<GetExecutionStatusMessage, ActiveExecutionStatus>(HandleGetExecutionStatus);
            messenger.AddHandler<CancelExecutionMessage>(HandleCancelExecution);

            messenger.Start();
        }

        /// <summary>
        /// A null message still throws, but any exception from sending is logged as a warning and
        /// swallowed, so callers never see send failures.
        /// </summary>
        public static void SendMessage(ServiceMessageBase message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            try
            {
                OtterWeb.messenger.SendMessage(message);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, $"Messenger send error: {ex}", "Messenger", ex.ToString(), ex);
            }
        }

        /// <summary>
        /// Goes through the same handler as a remote RunExecuterMessage and blocks the calling
        /// thread in the same way.
        /// </summary>
        public static void RunExecuter(string executerName)
        {
            OtterWeb.HandleRunExecuter(new RunExecuterMessage(executerName));
        }

        private static void HandleReapplyConfiguration(ReapplyConfigurationMessage message)
        {
            OtterConfig.InvalidateCache();
        }

        private static void HandleEnableServiceLogging(EnableServiceLoggingMessage message)
        {
            // Refreshes PipeMessenger's timestamp, so it forwards log messages for the next
            // minute.
            PipeMessenger.Instance.KeepAlive();
        }
        private static void HandleRunExecuter(RunExecuterMessage message)
        {
            // Blocks the messenger's handler until the named runner's run completes. Null is
            // passed as its arguments.
            OtterWeb.ExecuterManager.RunOnceAsync(message.Name, null).GetAwaiter().GetResult();
        }
        private static void HandleRoutineConfigurationTimedExecuter(RoutineConfigurationTimedExecuterMessage message)
        {
            // Forwards the message itself as the runner's arguments, so that runner can read its
            // contents.
            OtterWeb.ExecuterManager.RunOnceAsync("Routine Configuration", message).GetAwaiter().GetResult();
        }
        private static IReadOnlyCollection<TaskRunnerStatus> HandleGetExecuterStatus(GetExecuterStatusMessage message)
        {
            return OtterWeb.ExecuterManager.GetStatus();
        }
        private static void HandleCancelExecution(CancelExecutionMessage message)
        {
            // If no execution is found for the id, the request is silently ignored.
            var execution = ExecutionDispatcherRunner.GetExecution(message.ExecutionId);
            if (execution != null)
                execution.Cancel();
        }
        private static ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
        {
            // An exception from the lookup or from GetStatus is swallowed, so the caller gets
            // null, the same as for an unknown id.
            try
            {
                var execution = ExecutionDispatcherRunner.GetExecution(message.ExecutionId);
                if (execution != null)
                    return execution.GetStatus();
            }
            catch
            {
            }

            return null;
        }
    }
}
