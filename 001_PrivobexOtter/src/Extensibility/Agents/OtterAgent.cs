using System;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Agents;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Serialization;

namespace Privobex.Otter.Extensibility.Agents
{
    /// <summary>
    /// Base class for all Otter agent implementations.
    /// </summary>
    public abstract class OtterAgent : Agent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OtterAgent"/> class.
        /// </summary>
        protected OtterAgent()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="OtterAgent"/> class that may represent a simulated execution environment.
        /// </summary>
        protected OtterAgent(bool simulated)
        {
            // Create overwrites Simulated after deserializing, so this value matters only for
            // agents built directly.
            this.Simulated = simulated;
        }

        /// <summary>
        /// Gets a value indicating whether this target is a simulation.
        /// </summary>
        public virtual bool Simulated { get; private set; }

        /// <summary>
        /// Gets the server identifier.
        /// </summary>
        public int ServerId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this target supports isolated processes.
        /// </summary>
        public virtual bool SupportsIsolation => false;
        /// <summary>
        /// Gets a value indicating whether this target supports impersonation.
        /// </summary>
        public virtual bool SupportsImpersonation => false;

        /// <summary>
        /// Creates a new agent instance from the specified server name.
        /// </summary>
        public static OtterAgent Create(string serverName) => Create(serverName, false);
        /// <summary>
        /// Creates a new agent instance from the specified server name.
        /// </summary>
        public static OtterAgent Create(string serverName, bool simulated)
        {
            // An empty name is rejected with ArgumentNullException too, not only null.
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentNullException(nameof(serverName));

            // A missing server throws InvalidOperationException rather than returning null.
            var info = DB.Servers_GetServerSlim(Server_Name: serverName) ?? throw new InvalidOperationException($"Server {serverName} does not exist.");

            return Create(info, simulated);
        }
        /// <summary>
        /// Creates a new agent instance from the specified server identifier.
        /// </summary>
        public static OtterAgent Create(int serverId) => Create(serverId, false);
        /// <summary>
        /// Creates a new agent instance from the specified server identifier.
        /// </summary>
        public static OtterAgent Create(int serverId, bool simulated)
        {
            var info = DB.Servers_GetServerSlim(serverId) ?? throw new InvalidOperationException($"Server (ID={serverId}) does not exist.");

            return Create(info, simulated);
        }
        /// <summary>
        /// Creates a new agent instance from the specified server information.
        /// </summary>
        public static OtterAgent Create(Servers_Extended serverInfo) => Create(serverInfo, false);
        /// <summary>
        /// Creates a new agent instance from the specified server information.
        /// </summary>
        public static OtterAgent Create(Servers_Extended serverInfo, bool simulated)
        {
            if (serverInfo == null)
                throw new ArgumentNullException(nameof(serverInfo));

            // The concrete agent type comes from the stored XML. Simulated and ServerId are set
            // afterwards, so they always reflect the arguments and the server record rather than
            // the stored XML.
            var agent = Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(serverInfo.Agent_Configuration, true);
            agent.Simulated = simulated;
            agent.ServerId = serverInfo.Server_Id;

            return agent;
        }
        /// <summary>
        /// Creates a new agent instance from the specified server information.
        /// </summary>
        public static OtterAgent Create(Servers_Slim serverInfo, bool simulated)
        {
            if (serverInfo == null)
                throw new ArgumentNullException(nameof(serverInfo));

            // This mirrors the Servers_Extended overload, and the two must assign the same fields.
            var agent = Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(serverInfo.Agent_Configuration, true);
            agent.Simulated = simulated;
            agent.ServerId = serverInfo.Server_Id;

            return agent;
        }
        /// <summary>
        /// Gets a description of the agent.
        /// </summary>
        /// <remarks>
        /// This method exists because some extended agents may require information (such as connection details) from the
        /// server entity.
        /// </remarks>
        public virtual RichDescription GetDescription(IServer s) => this.GetDescription();
        /// <summary>
        /// Gets a nested agent for isolation and/or impersonation contexts.
        /// </summary>
        public virtual OtterAgent GetNestedAgent(bool isolated, string userName, SecureString password)
        {
            // The base implementation throws for every combination of arguments, isolation-only
            // included. Only an override can return a nested agent.
            throw new NotSupportedException("Impersonation is not supported on this agent.");
        }
    }
}
