/*
 * Connects the service messenger to the task runner manager. Initialization stores the manager and
 * creates a server messenger on the endpoint, using MessengerConfig.GetKey. It then registers
 * handlers for configuration reload, runner runs, cancellation, status queries, log enabling and
 * heartbeat, and starts the messenger. Run handlers block until the manager's async run completes.
 * The nested PipeMessenger sends log messages back through the messenger only during a one-minute
 * window after each log-enable request.
 */
using System;
using System.Collections.Generic;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Messaging;
using Privobex.Otter.Service.Agents;
using Privobex.Otter.Service.TaskRunners;
using Privobex.ServiceMessaging;

namespace Privobex.Otter.Service
{
    internal static class OtterServiceMessengerServer
    {
        private static ServiceMessenger messenger;
        /// <summary>
        /// Both fields are set only by InitializeAndStartServiceMessenger, and RunExecuter and
        /// every handler depend on that call happening first.
        /// </summary>
        private static TaskRunnerManager manager;

        public static IMessenger PipeMessengerInstance => PipeMessenger.Instance;

        public static void InitializeAndStartServiceMessenger(string endpoint, TaskRunnerManager taskRunnerManager)
        {
            manager = taskRunnerManager;

            messenger = ServiceMessenger.CreateServer(endpoint, MessengerConfig.GetKey);
            messenger.AddHandler<ReapplyConfigurationMessage>(HandleReapplyConfiguration);
            messenger.AddHandler<RunExecuterMessage>(HandleRunExecuter);
            messenger.AddHandler<TriggerRoutineConfigurationRunnerMessage>(HandleRoutineConfigurationTimedExecuter);
            messenger.AddHandler<EnableServiceLoggingMessage>(HandleEnableServiceLogging);

            messenger.AddHandler<GetTaskRunnerStatusMessage, IReadOnlyCollection<TaskRunnerStatus>>(HandleGetExecuterStatus);
            messenger.AddHandler<GetExecutionStatusMessage, Execution.ActiveExecutionStatus>(HandleGetExecutionStatus);
            messenger.AddHandler<CancelExecutionMessage>(HandleCancelExecution);
            // The heartbeat reply is always the constant 1000.
            messenger.AddHandler<HeartbeatMessage, int>(m => 1000);

            messenger.Start();
        }

        public static void SendServiceMessage(ServiceMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Send failures are logged as warnings instead of thrown, so callers such as log
            // forwarding carry on.
            try
            {
                messenger.SendMessage(message);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, "Messenger send error: " + ex, "Messenger", ex.ToString(), ex);
            }
        }

        public static void RunExecuter(string executerName)
        {
            // Local requests use the same handler as remote ones and also block until the run
            // finishes.
            HandleRunExecuter(new RunExecuterMessage(executerName));
        }

        private static void HandleReapplyConfiguration(ReapplyConfigurationMessage message)
        {
            OtterConfig.InvalidateCache();
        }

        private static void HandleEnableServiceLogging(EnableServiceLoggingMessage message)
        {
            PipeMessenger.Instance.KeepAlive();
        }

        private static void HandleRunExecuter(RunExecuterMessage message)
        {
            // GetAwaiter().GetResult blocks the handler and rethrows the original exception
            // instead of an AggregateException.
            manager.RunOnceAsync(message.Name, null).GetAwaiter().GetResult();
        }

        private static void HandleRoutineConfigurationTimedExecuter(TriggerRoutineConfigurationRunnerMessage message)
        {
            // The routine configuration runner is chosen by its fixed name, and the trigger
            // message is passed along as its argument.
            manager.RunOnceAsync("Routine Configuration", message).GetAwaiter().GetResult();
        }

        private static IReadOnlyCollection<TaskRunnerStatus> HandleGetExecuterStatus(GetTaskRunnerStatusMessage message)
        {
            return manager.GetStatus();
        }

        private static void HandleCancelExecution(CancelExecutionMessage message)
        {
            // An unknown execution id gives null, so the cancel request is ignored quietly.
            ExecutionDispatcherRunner.GetExecution(message.ExecutionId)?.Cancel();
        }
        private static Execution.ActiveExecutionStatus HandleGetExecutionStatus(GetExecutionStatusMessage message)
        {
            try
            {
                // An unknown id or any failure while reading the status is answered with a null
                // status.
                return ExecutionDispatcherRunner.GetExecution(message.ExecutionId)?.GetStatus();
            }
            catch
            {
                return null;
            }
        }

        private sealed class PipeMessenger : IMessenger
        {
            public static readonly PipeMessenger Instance = new PipeMessenger();
            /// <summary>
            /// A forwarding window of one minute.
            /// </summary>
            private static readonly TimeSpan KeepAlivePeriod = new TimeSpan(0, 1, 0);

            private DateTime lastKeepAliveTime;

            private PipeMessenger()
            {
            }

            public void KeepAlive()
            {
                // Each EnableServiceLoggingMessage renews the forwarding window.
                this.lastKeepAliveTime = DateTime.UtcNow;
            }

            void IMessenger.Initialize()
            {
            }
            void IMessenger.Message(IMessage message)
            {
                // lastKeepAliveTime starts at DateTime.MinValue, so nothing is forwarded before
                // the first keep-alive; after a keep-alive at 10:00:00, messages are forwarded
                // until just before 10:01:00.
                if (message == null || DateTime.UtcNow - this.lastKeepAliveTime >= KeepAlivePeriod)
                    return;

                SendServiceMessage(new ServiceLogMessage(message.Level, message.Message));
            }
            void IMessenger.Terminate()
            {
            }
        }
    }
}
