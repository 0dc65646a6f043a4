/*
 * Translates between numeric ids and names for servers, roles, environments, applications and
 * application groups, and turns a ScopedVariableJsonModel into a ResolvedVariable by looking up
 * its scope names. Each id-to-name list is loaded through the database context on first use and
 * cached for the resolver's lifetime. Each name-to-id dictionary is built on first use by
 * inverting its list, so reading a name lookup also loads the matching list. ResolveScopedVariable
 * maps each named scope to an id, rejects names that don't resolve with a 400 HandlerException,
 * and requires at least one of server, role or environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Data.Tables;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class VariableResolver
    {
        /// <summary>
        /// Context given by the caller; each list is read through it at most once per resolver.
        /// </summary>
        private Context db;

        /// <summary>
        /// Lazy forward lookups keyed by id; their contents reflect the database at first access,
        /// so later changes are not seen by this instance.
        /// </summary>
        private Lazy<SortedList<int, string>> serverIdToName;
        private Lazy<SortedList<int, string>> roleIdToName;
        private Lazy<SortedList<int, string>> environmentIdToName;
        private Lazy<SortedList<int, string>> applicationIdToName;
        private Lazy<SortedList<int, string>> applicationGroupIdToName;

        /// <summary>
        /// Lazy reverse lookups, case-insensitive on name, each built from the matching list above.
        /// </summary>
        private Lazy<Dictionary<string, int>> serverNameToId;
        private Lazy<Dictionary<string, int>> roleNameToId;
        private Lazy<Dictionary<string, int>> environmentNameToId;
        private Lazy<Dictionary<string, int>> applicationNameToId;
        private Lazy<Dictionary<string, int>> applicationGroupNameToId;

        public VariableResolver(Context db)
        {
            this.db = db;
            this.serverIdToName = new Lazy<SortedList<int, string>>(this.GetServers);
            this.roleIdToName = new Lazy<SortedList<int, string>>(this.GetRoles);
            this.environmentIdToName = new Lazy<SortedList<int, string>>(this.GetEnvironments);
            this.applicationIdToName = new Lazy<SortedList<int, string>>(this.GetApplications);
            this.applicationGroupIdToName = new Lazy<SortedList<int, string>>(this.GetApplicationGroups);

            this.serverNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.serverIdToName.Value));
            this.roleNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.roleIdToName.Value));
            this.environmentNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.environmentIdToName.Value));
            this.applicationNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.applicationIdToName.Value));
            this.applicationGroupNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.applicationGroupIdToName.Value));
        }

        /// <summary>
        /// Each name getter returns null for a null id or for an id not in its list.
        /// </summary>
        public string GetServerName(int? serverId)
        {
            if (serverId == null)
                return null;

            return this.serverIdToName.Value.GetValueOrDefault(serverId.Value);
        }
        public string GetRoleName(int? roleId)
        {
            if (roleId == null)
                return null;

            return this.roleIdToName.Value.GetValueOrDefault(roleId.Value);
        }
        public string GetEnvironmentName(int? environmentId)
        {
            if (environmentId == null)
                return null;

            return this.environmentIdToName.Value.GetValueOrDefault(environmentId.Value);
        }
        public string GetApplicationName(int? applicationId)
        {
            if (applicationId == null)
                return null;

            return this.applicationIdToName.Value.GetValueOrDefault(applicationId.Value);
        }
        public string GetApplicationGroupName(int? applicationGroupId)
        {
            if (applicationGroupId == null)
                return null;

            return this.applicationGroupIdToName.Value.GetValueOrDefault(applicationGroupId.Value);
        }

        /// <summary>
        /// Id getters ignore case in the name and return null for a null or unknown name.
        /// </summary>
        public int? GetServerId(string serverName)
        {
            return TryGetId(this.serverNameToId.Value, serverName);
        }
        public int? GetRoleId(string roleName)
        {
            return TryGetId(this.roleNameToId.Value, roleName);
        }
        public int? GetEnvironmentId(string environmentName)
        {
            return TryGetId(this.environmentNameToId.Value, environmentName);
        }
        public int? GetApplicationId(string applicationName)
        {
            return TryGetId(this.applicationNameToId.Value, applicationName);
        }
        public int? GetApplicationGroupId(string applicationGroupName)
        {
            return TryGetId(this.applicationGroupNameToId.Value, applicationGroupName);
        }

        public ResolvedVariable ResolveScopedVariable(ScopedVariableJsonModel variable)
        {
            int? serverId = GetServerId(variable.Server);
            // Only a non-empty name that fails to resolve is an error; a null or empty server just
            // leaves the id null. Example: Server "web01" with no such server gives a 400 naming
            // both the server and the variable.
            if (!string.IsNullOrEmpty(variable.Server) && !serverId.HasValue)
                throw new HandlerException(400, $"Invalid server \"{variable.Server}\" on {variable.Name} variable.");

            int? roleId = GetRoleId(variable.ServerRole);
            if (!string.IsNullOrEmpty(variable.ServerRole) && !roleId.HasValue)
                throw new HandlerException(400, $"Invalid role \"{variable.ServerRole}\" on {variable.Name} variable.");

            int? envId = GetEnvironmentId(variable.Environment);
            if (!string.IsNullOrEmpty(variable.Environment) && !envId.HasValue)
                throw new HandlerException(400, $"Invalid environment \"{variable.Environment}\" on {variable.Name} variable.");

            int? appId = null;
            int? appGroupId = null;
            // The ?? chain is null only when all three ids are null, so a variable with no server,
            // role or environment, or only empty strings for them, gets a 400.
            if ((serverId ?? roleId ?? envId) == null)
                throw new HandlerException(400, $"Variable {variable.Name} is missing server, role, and environment properties.");

            return new ResolvedVariable(variable.Name, serverId, roleId, envId, appId, appGroupId);
        }

        private SortedList<int, string> GetServers()
        {
            return this.db.Servers_GetServers(YNIndicator.Yes).ToSortedList(s => s.Server_Id, s => s.Server_Name);
        }
        private SortedList<int, string> GetRoles()
        {
            return this.db.ServerRoles_GetServerRoles().ToSortedList(r => r.ServerRole_Id, s => s.ServerRole_Name);
        }
        private SortedList<int, string> GetEnvironments()
        {
            return this.db.Environments_GetEnvironments().ToSortedList(e => e.Environment_Id, e => e.Environment_Name);
        }
        private SortedList<int, string> GetApplications()
        {
            return new SortedList<int, string>();
        }
        private SortedList<int, string> GetApplicationGroups()
        {
            return new SortedList<int, string>();
        }

        /// <summary>
        /// Inverts an id-to-name list. The list is walked in ascending id order and later entries
        /// overwrite earlier ones, so names that differ only in case map to the highest id: ids 3
        /// "Web" and 7 "WEB" give "web" mapped to 7.
        /// </summary>
        private static Dictionary<string, int> GetReverseLookup(SortedList<int, string> source)
        {
            var d = new Dictionary<string, int>(source.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var item in source)
                d[item.Value] = item.Key;
            return d;
        }

        /// <summary>
        /// A null key returns null before TryGetValue, which would otherwise throw on a null key.
        /// </summary>
        private static int? TryGetId(Dictionary<string, int> source, string key)
        {
            if (key == null)
                return null;

            if (source.TryGetValue(key, out var v))
                return v;

            return null;
        }
    }
}
