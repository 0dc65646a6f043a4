/*
 * Routes requests from the web application to the Otter service, through a database-backed queue
 * between cluster nodes when high-availability mode is on, or through the in-process
 * InternalMessageQueue otherwise. Every public method uses one lazily created MessengerClient,
 * which makes that choice once, on first use, from the configuration. Fire-and-forget calls
 * discard all errors, and the status queries cast or merge the replies. GetStatusAsync does not
 * send a message; it reads cluster node rows straight from the database.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.Otter;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Configuration;
using Privobex.Otter.Data;
using Privobex.Otter.Execution;
using Privobex.Otter.Messaging;

namespace Privobex.Otter.WebApplication
{
    internal static class OtterServiceMessenger
    {
        public static string ServiceName => OtterConfig.Service.Name;

        public static void RunExecuter(string name, object? arguments = null)
        {
            try
            {
                // Any failure while sending is discarded, including one from creating the shared
                // client on first use, so the caller never learns whether the executer was
                // started.
                Client.Value.SendMessage(
                    new RunExecuterMessage
                    {
                        Name = name,
                        Arguments = arguments
                    }
                );
            }
            catch
            {
            }
        }

        public static void RestartNodes()
        {
            try
            {
                // In high-availability mode this reaches every node read with "S"; otherwise it
                // reaches the one in-process service. Errors are discarded.
                Client.Value.BroadcastMessage(new RestartServiceMessage());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the other calls this one does not catch, so send failures reach the caller. In
        /// high-availability mode the request goes to clusterNodeId, the node that runs the
        /// execution; when it is null, the first service node to read it answers.
        /// </summary>
        public static async Task<ActiveExecutionStatus?> GetExecutionStatusAsync(int executionId, int? clusterNodeId = null)
        {
            var response = await Client.Value.SendMessageWithResponseAsync(new GetExecutionStatusMessage(executionId), clusterNodeId).ConfigureAwait(false);
            // A null reply stays null, but a non-null reply of any type other than
            // ActiveExecutionStatus makes this cast throw.
            return (ActiveExecutionStatus?)response;
        }

        public static async Task<bool> TriggerRoutineConfigurationRunnerAsync(int? serverId = null, int? serverRoleId = null, int? environmentId = null)
        {
            try
            {
                // The reply is ignored, so true only means the request was sent and answered
                // without throwing; any exception becomes false.
                await Client.Value.SendMessageWithResponseAsync(new TriggerRoutineConfigurationRunnerMessage(serverId, serverRoleId, environmentId));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<TaskRunnerStatus[]> GetExecuterStatusAsync()
        {
            try
            {
                // All replies are collected before merging, and OfType drops any reply that is not
                // a TaskRunnerStatus array, including null.
                var statuses = await Client.Value.BroadcastMessageWithResponsesAsync(new GetExecuterStatusMessage()).ToListAsync();
                // Entries with the same TaskRunnerName from different nodes fold into one. For
                // example, if one node last ran a runner five minutes ago and another two minutes
                // ago, the merged entry keeps the run from two minutes ago. It also keeps the
                // later NextRunTime and concatenates both subtask lists.
                return statuses
                    .OfType<TaskRunnerStatus[]>()
                    .SelectMany(s => s)
                    .GroupBy(t => t.TaskRunnerName)
                    .Select(g =>
                        g.Aggregate((s1, s2) =>
                            new TaskRunnerStatus(
                                s1.TaskRunnerName,
                                s1.LastRunTime >= s2.LastRunTime ? s1.LastRunTime : s2.LastRunTime,
                                s1.NextRunTime >= s2.NextRunTime ? s1.NextRunTime : s2.NextRunTime,
                                s1.Subtasks.Concat(s2.Subtasks)
                            )
                        )
                    )
                    .ToArray();
            }
            catch
            {
                // Any failure in the broadcast or the merge yields an empty array instead of an
                // error.
                return [];
            }
        }

        public static async Task<Info> GetStatusAsync()
        {
            string? errorText = null;
            ExtendedServiceStatus status;
            if (OtterConfig.Service.HighAvailabilityMode)
            {
                var nodes = await DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false);
                // If no node is marked primary, lastUpdatedDate stays null and the status below
                // becomes Stopped.
                var primaryNode = nodes.FirstOrDefault(n => (bool)n.Primary_Indicator);
                var lastUpdatedDate = primaryNode?.LastUpdated_Date;
                // The primary node counts as running only if it updated its row within ten
                // minutes: four minutes ago gives Running, eleven minutes ago gives Stopped.
                if (lastUpdatedDate != null && (DateTime.UtcNow - lastUpdatedDate) < TimeSpan.FromMinutes(10))
                {
                    status = ExtendedServiceStatus.Running;
                }
                else
                {
                    status = ExtendedServiceStatus.Stopped;
                    errorText = "The Otter Service has not accessed the database in the last ten minutes. If it is running, it may have an incorrect connection string.";
                }
            }
            else
            {
                // Without high availability no database check is made, and Running is always
                // reported.
                status = ExtendedServiceStatus.Running;
            }

            return new Info(status, errorText);
        }

        /// <summary>
        /// Built on first access and then reused. In high-availability mode it blocks until it gets
        /// the web node id, which becomes the id of this client's queue; otherwise the id is null
        /// and the client uses the in-process queue.
        /// </summary>
        static readonly Lazy<MessengerClient> Client = new(() => new MessengerClient(OtterConfig.Service.HighAvailabilityMode ? ClusterNodeConfiguration.GetOrUpdateWebId(false).AsTask().GetAwaiter().GetResult() : null));

        public sealed record Info(ExtendedServiceStatus Status, string? ErrorText);

        private sealed class MessengerClient
        {
            /// <summary>
            /// Null when not in high-availability mode; every method below branches on it.
            /// </summary>
            private readonly DatabaseMessageQueue? dbQueue;

            public MessengerClient(int? clusterNodeId)
            {
                if (clusterNodeId != null)
                {
                    dbQueue = new DatabaseMessageQueue(clusterNodeId.Value, HandleMessageAsync);
                    // Listening begins as soon as the client is built, with HandleMessageAsync
                    // answering incoming messages.
                    dbQueue.StartListening();
                }
            }

            /// <summary>
            /// A null targetNodeId leaves the choice of node to the database queue; the in-process
            /// path ignores both targetNodeId and cancellationToken.
            /// </summary>
            public Task<object?> SendMessageWithResponseAsync(object message, int? targetNodeId = null, CancellationToken cancellationToken = default)
            {
                return this.dbQueue != null
                    ? this.dbQueue.SendMessageWithResponseAsync(message, targetNodeId, cancellationToken)
                    : InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }

            public async IAsyncEnumerable<object?> BroadcastMessageWithResponsesAsync(object message, [EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                if (this.dbQueue != null)
                {
                    await foreach (object? item in this.dbQueue.BroadcastMessageWithResponsesAsync(message, "S", cancellationToken))
                        yield return item;
                }
                else
                {
                    // Without a database queue there is one service to ask, so this broadcast
                    // yields exactly one reply.
                    yield return await InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
                }
            }

            public void BroadcastMessage(object message)
            {
                // In the in-process branch here and in SendMessage, the returned task is not
                // awaited, so the method returns without waiting for the service.
                if (this.dbQueue != null)
                    this.dbQueue.BroadcastMessage(message, "S");
                else
                    InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }

            public void SendMessage(object message)
            {
                if (this.dbQueue != null)
                    this.dbQueue.SendMessage(message);
                else
                    InternalMessageQueue.Instance.SendMessageToServiceAsync(message);
            }

            private static Task<object?> HandleMessageAsync(object message)
            {
                // Every message arriving on this node's queue is answered with null.
                return Task.FromResult<object?>(null);
            }
        }
    }
}
