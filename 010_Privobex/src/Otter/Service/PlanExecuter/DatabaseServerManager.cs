/*
 * Answers server and server-role questions for plan execution by querying the database by id or by
 * case-insensitive name. A role membership check tries the server's own roles first, then follows
 * role dependencies through any number of levels. Lookups by name return null when nothing
 * matches.
 */
using System.Linq;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.PlanExecuter;
using Privobex.Otter.Servers;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class DatabaseServerManager : ExecutionServerManager
    {
        public override int? GetServerRoleId(string serverRoleName)
        {
            // Casting to int? makes FirstOrDefault return null rather than 0 when no role name
            // matches.
            return new Context(false).ServerRoles_GetServerRoles()
                .Where(sr => string.Equals(sr.ServerRole_Name, serverRoleName, System.StringComparison.OrdinalIgnoreCase))
                .Select(sr => (int?)sr.ServerRole_Id)
                .FirstOrDefault();
        }

        public override bool ServerInRole(int serverId, string serverRoleName)
        {
            using (var db = new Context())
            {
                var server = db.Servers_GetServer(serverId).ServerRoles_Extended;
                // A direct role match returns early, so no dependency queries run.
                if (server.Any(r => string.Equals(r.ServerRole_Name, serverRoleName, System.StringComparison.OrdinalIgnoreCase)))
                    return true;

                // Otherwise it gathers the dependencies of each direct role, and
                // GetAllDependenciesInclusive fetches each dependency's own dependencies with a
                // further query. A role reached through any chain therefore counts, matched on the
                // depended-on role's name.
                return server
                    .SelectMany(
                        r => db.ServerRoles_GetServerRoleDependencies(r.ServerRole_Id).ToList())
                        .GetAllDependenciesInclusive(
                            d => db.ServerRoles_GetServerRoleDependencies(d.DependsOn_ServerRole_Id).ToList(),
                            new ServerRoleDependencyComparer()
                        )
                        .Any(r => string.Equals(r.DependsOn_ServerRole_Name, serverRoleName, System.StringComparison.OrdinalIgnoreCase)
                    );
            }
        }
        public override int[] GetServerEnvironmentIds(int serverId)
        {
            return Privobex.Otter.Data.DB.Environments_GetEnvironmentsForContext(serverId)
                .Select(e => e.Environment_Id)
                .ToArray();
        }

        protected override OtterAgent GetAgentByName(string serverName, bool simulated)
        {
            return OtterAgent.Create(serverName, simulated);
        }
        protected override int? GetServerIdFromName(string serverName)
        {
            // As with roles, the int? cast turns "no server with this name" into null instead of
            // 0.
            return new Context(false).Servers_GetServers()
                .Where(s => string.Equals(s.Server_Name, serverName, System.StringComparison.OrdinalIgnoreCase))
                .Select(s => (int?)s.Server_Id)
                .FirstOrDefault();
        }
        protected override string GetServerNameFromId(int serverId)
        {
            // The null-conditional access returns null when the server has no extended rows.
            return Privobex.Otter.Data.DB.Servers_GetServer(serverId)
                .Servers_Extended
                .FirstOrDefault()?.Server_Name;
        }
    }
}
