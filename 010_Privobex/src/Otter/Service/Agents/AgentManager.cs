/*
 * Wraps one agent connection for a server and serves it to the execution engine as its agent
 * provider. GetManagerAsync builds the manager, which opens the connection, hooks its send log and
 * creates an AgentLogger. It then loads the server row to resolve either a single agent or an
 * agent group, along with the name to report. Remote calls go through a shared request queue that
 * the calling threads drain together, each blocking until its own request is processed. Dispose
 * marks the manager closed, closes every queued request and disposes the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensibility.RaftRepositories;
using IAgent = Privobex.Otter.Extensibility.Agents.IAgent;
using IAgentProvider = Privobex.Otter.Extensibility.Agents.IAgentProvider;
using AgentProvider = Privobex.Otter.Extensibility.Agents.AgentProvider;
using Privobex.Otter.Communication;

namespace Privobex.Otter.Service.Agents
{
    public sealed class AgentManager : IAgentProvider, ILogSink, IDisposable
    {
        private readonly object sync = new object();
        /// <summary>
        /// Requests from all callers share this queue; any caller that is looping sends whatever
        /// request is at its head.
        /// </summary>
        private readonly ConcurrentQueue<AgentCommunicationRequest> commQueue = new ConcurrentQueue<AgentCommunicationRequest>();
        private readonly AgentLogger logger;
        /// <summary>
        /// Keeps the name given at construction; ConfiguredName may later be replaced by the
        /// agent's or group's server name, but this field never changes.
        /// </summary>
        private string hostName;
        public int AgentId { get; private set; }
        public int ServerId { get; private set; }
        public int JobId { get; private set; }
        public int? AgentGroupId { get; private set; }
        public DB.Outputs.Servers_GetServer ServerData { get; private set; }
        public DB.Outputs.Agents_GetAgentByServer AgentData { get; private set; }
        public string ConfiguredName { get; private set; }

        string IAgentProvider.ServerName
        {
            get { return this.hostName; }
        }

        IAgent IAgentProvider.Agent
        {
            get { return this.Connection; }
        }
        AgentProvider IAgentProvider.ProviderInstance
        {
            get { return AgentProvider.Instance; }
        }

        AgentConnection Connection { get; }

        /// <summary>
        /// The constructor is private, so this is how a manager is obtained, with ServerData and
        /// the agent identity loaded before it is returned.
        /// </summary>
        public static async Task<AgentManager> GetManagerAsync(Privobex.Otter.Extensibility.RaftRepositories.RaftRepository rep, string serverName, int serverId, int JobId)
        {
            var agent = new AgentManager(serverName, serverId, JobId);
            await agent.InitializeAsync(rep);
            return agent;
        }

        public bool IsClosed { get; private set; }

        private AgentManager(string serverName, int serverId, int JobId)
        {
            var connection = new AgentConnection(serverName, true, BuildMaster: false, OCMAgent: true);
            this.Connection = connection;
            // Subscribed here and unsubscribed in Dispose before the connection is disposed.
            connection.OnSendLog += this.OnSendLog;
            this.logger = new AgentLogger(this);
            this.ServerId = serverId;
            this.JobId = JobId;
            this.ConfiguredName = serverName;
            this.hostName = serverName;
        }

        public void Dispose()
        {
            this.IsClosed = true;

            // Every request still waiting in the queue is marked closed; callers polling in
            // ProcessCommQueue then see IsClosed and throw ObjectDisposedException if their
            // request is not yet processed.
            foreach (var item in this.commQueue)
                item.SetClosed();

            this.Connection.OnSendLog -= this.OnSendLog;
            this.Connection.Dispose();
        }

        private async Task InitializeAsync(Privobex.Otter.Extensibility.RaftRepositories.RaftRepository rep)
        {
            this.ServerData = await DB.Servers_GetServerAsync(this.ServerId).ConfigureAwait(false);

            // A server may carry an agent or an agent group but not both; having both set is
            // rejected before any lookup.
            if (this.ServerData.Server_AgentId != null && this.ServerData.Server_AgentGroupId != null)
                throw new CannotConnectException(new Exception("The server has both an agent and agent group assigned; this is in invalid state."));

            // With neither set, AgentId stays 0, AgentGroupId stays null and ConfiguredName keeps
            // the server name given at construction.
            if (this.ServerData.Server_AgentId != null)
            {
                this.AgentId = this.ServerData.Server_AgentId.Value;
                // Only the first returned agent row is used, and its server name becomes the
                // reported name.
                this.AgentData = (await DB.Agents_GetAgentAsync(this.AgentId).ConfigureAwait(false)).First();
                this.ConfiguredName = this.AgentData.Server_Name;
            }
            else if (this.ServerData.Server_AgentGroupId != null)
            {
                this.AgentGroupId = this.ServerData.Server_AgentGroupId;
                var group = (await DB.AgentGroupAgents_GetAgentsInGroupAsync(this.ServerData.Server_AgentGroupId.Value).ConfigureAwait(false)).ToList();
                // An empty group stops initialization; otherwise the first agent in the list
                // supplies the reported name.
                if (!group.Any())
                    throw new CannotConnectException(new Exception("No agents are assigned to the group."));

                this.ConfiguredName = group.First().Server_Name;
            }
        }

        private void OnSendLog(string message)
        {
            // Placeholder order gives output such as "[web01@web01] ping [12345]": the stored
            // server name, the host name, the message, then this manager's hash code.
            if (Logger.IsDebugEnabled)
                this.LogDebug("[{2}@{3}] {0} [{1}]", message, this.GetHashCode(), this.ServerData.Server_Name, this.hostName);
        }

        public T InvokeFunc<T>(string actionName, params object[] parameters)
        {
            // Value carries the result stored on the request; the four Invoke overloads differ
            // only in whether a context is attached and whether a value is read back.
            return ProcessCommQueue(new AgentCommunicationRequest(true, false, null, actionName, parameters)).Value;
        }
        public void InvokeAction(string actionName, params object[] parameters)
        {
            ProcessCommQueue(new AgentCommunicationRequest(true, false, null, actionName, parameters));
        }
        public T InvokeFunc<T>(IOtterContext context, string actionName, params object[] parameters)
        {
            return ProcessCommQueue(new AgentCommunicationRequest(true, false, context, actionName, parameters)).Value;
        }
        public void InvokeAction(IOtterContext context, string actionName, params object[] parameters)
        {
            ProcessCommQueue(new AgentCommunicationRequest(true, false, context, actionName, parameters));
        }

        public T InvokeBuildMasterFunc<T>(string actionName, params object[] parameters)
        {
            // Identical to InvokeFunc except that the request's second flag is true.
            return ProcessCommQueue(new AgentCommunicationRequest(true, true, null, actionName, parameters)).Value;
        }

        /// <summary>
        /// Log writing is handed to AgentLogger and runs on a background task, so this returns
        /// before the entry reaches the database.
        /// </summary>
        public void QueueAgentLogEntry(int executionId, LogEntry logEntry)
        {
            this.logger.QueueLogEntry(executionId, logEntry);
        }

        /// <summary>
        /// Adds the request, then loops until it is processed, sending one queued request per pass
        /// through the connection, whether it is this caller's or another's. Any number of callers
        /// may be looping at once, so a request can be sent by a different thread than the one
        /// waiting on it.
        /// </summary>
        private AgentCommunicationRequest ProcessCommQueue(AgentCommunicationRequest request)
        {
            this.commQueue.Enqueue(request);
            while (!request.Processed)
            {
                // Checked on every pass, so a waiting caller stops once the manager is disposed,
                // even if its request never completes.
                if (this.IsClosed)
                    throw new ObjectDisposedException("AgentManager");

                AgentCommunicationRequest other;
                if (this.commQueue.TryDequeue(out other))
                {
                    var next = this.Connection.SendAndReceiveAsync(other);
                    // The connection returns the request itself when it completes it at once; when
                    // that is this caller's own request, the result goes straight back to it.
                    if (next == other && ReferenceEquals(request, other))
                    {
                        return other;
                    }

                    if (ReferenceEquals(request, other))
                    {
                        // skip any unsent requests in our queue; they'll be in the transfer queue
                        continue;
                    }
                }
                else
                {
                    // An empty queue means this caller's request was already taken by some thread;
                    // the loop keeps polling Processed until it turns true or the manager closes.
                    Task.Yield();
                }
            }

            // Reached when the request was completed on a later pass or by another thread, rather
            // than being returned directly.
            return request;
        }

        /// <summary>
        /// Opens a short-lived connection of its own, separate from any manager, and disposes it
        /// once the check returns; the two overloads differ only in reporting either a summary text
        /// or the agent version.
        /// </summary>
        public static bool AttemptConnectionCheck(string serverName, out string summary)
        {
            using (var connection = new AgentConnection(serverName, false))
            {
                return connection.TryVerifyConnection(out summary, false);
            }
        }
        public static bool AttemptConnectionCheck(string serverName, out decimal? version)
        {
            using (var connection = new AgentConnection(serverName, false))
            {
                return connection.TryVerifyConnection(out version, false);
            }
        }
    }
}
