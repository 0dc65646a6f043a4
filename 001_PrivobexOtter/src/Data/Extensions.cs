/*
 * Small extension helpers over the generated table and output types. They test which agent
 * configuration a server row holds, build a RaftId or check for the default raft on a raft row,
 * and split a Servers_GetServer result into its three parts for tuple deconstruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Extensions;
using Privobex.Otter.Extensions.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Rafts;
using Privobex.Serialization;

namespace Privobex.Otter.Data
{
    public static class Extensions
    {
        public static bool HasNullAgent(this Tables.IServer raft) => Persistence.IsExactType<NullAgent>(raft.Agent_Configuration);
        public static bool HasLocalAgent(this Tables.IServer raft) => Persistence.IsExactType<LocalAgent>(raft.Agent_Configuration);
        public static RaftId RaftId(this Tables.Rafts raft) => new(raft.Raft_Id, raft.Raft_Name);
        /// <summary>
        /// A null raft is allowed here; its name is taken as null before the case-insensitive
        /// comparison.
        /// </summary>
        public static bool IsDefaultRaft(this Tables.Rafts raft) => string.Equals(raft?.Raft_Name, Privobex.Extensibility.RaftRepositories.RaftRepository2.DefaultName, StringComparison.OrdinalIgnoreCase);

        public static void Deconstruct(this DB.Outputs.Servers_GetServer s, out Tables.Servers_Extended server, out IList<Tables.ServerRoleServers_Extended> roles, out IList<Tables.Environments_Slim> environments)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            // Yields null when the result holds no server row, while roles and environments are
            // passed through as the same list references.
            server = s.Servers_Extended.FirstOrDefault();
            roles = s.ServerRoleServers_Extended;
            environments = s.Environments_Slim;
        }
    }
}
