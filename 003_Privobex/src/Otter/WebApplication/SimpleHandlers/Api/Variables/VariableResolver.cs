/*
 * Translates between names and ids for servers, roles, environments, applications and application
 * groups, and turns a JSON variable's scope names into a ResolvedVariable. Each id-to-name list is
 * read from the database the first time it is needed and kept for the resolver's lifetime. Each
 * name-to-id dictionary is built lazily from its list, so lookups in either direction cost at most
 * one query per kind. Unknown or null names and ids resolve to null instead of throwing; only
 * ResolveScopedVariable turns a bad name into an HTTP 400.
 */
using System;
using System.Collections.Generic;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Variables
{
    internal sealed class VariableResolver
    {
        private readonly DB.Context db;

        /// <summary>
        /// Id-to-name caches, each filled by one database query on the first Value access. Lazy's
        /// default mode makes that load thread-safe and run once.
        /// </summary>
        private readonly Lazy<SortedList<int, string>> serverIdToName;
        private readonly Lazy<SortedList<int, string>> roleIdToName;
        private readonly Lazy<SortedList<int, string>> environmentIdToName;
        private readonly Lazy<SortedList<int, string>> applicationIdToName;
        private readonly Lazy<SortedList<int, string>> applicationGroupIdToName;

        /// <summary>
        /// Case-insensitive name-to-id caches derived from the matching id-to-name list, so reading
        /// one also loads its list.
        /// </summary>
        private readonly Lazy<Dictionary<string, int>> serverNameToId;
        private readonly Lazy<Dictionary<string, int>> roleNameToId;
        private readonly Lazy<Dictionary<string, int>> environmentNameToId;
        private readonly Lazy<Dictionary<string, int>> applicationNameToId;
        private readonly Lazy<Dictionary<string, int>> applicationGroupNameToId;

        public VariableResolver(DB.Context db)
        {
            this.db = db;

            this.serverIdToName = new Lazy<SortedList<int, string>>(GetServers);
            this.roleIdToName = new Lazy<SortedList<int, string>>(GetRoles);
            this.environmentIdToName = new Lazy<SortedList<int, string>>(GetEnvironments);
            this.applicationIdToName = new Lazy<SortedList<int, string>>(GetApplications);
            this.applicationGroupIdToName = new Lazy<SortedList<int, string>>(GetApplicationGroups);

            this.serverNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.serverIdToName.Value));
            this.roleNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.roleIdToName.Value));
            this.environmentNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.environmentIdToName.Value));
            this.applicationNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.applicationIdToName.Value));
            this.applicationGroupNameToId = new Lazy<Dictionary<string, int>>(() => GetReverseLookup(this.applicationGroupIdToName.Value));
        }

        /// <summary>
        /// Returns null both for a null id and for an id that is not in the cached list.
        /// </summary>
        public string GetServerName(int? serverId)
        {
            if (!serverId.HasValue)
                return null;

            return this.serverIdToName.Value.GetValueOrDefault(serverId.Value);
        }
        public string GetRoleName(int? roleId)
        {
            if (!roleId.HasValue)
                return null;

            return this.roleIdToName.Value.GetValueOrDefault(roleId.Value);
        }
        public string GetEnvironmentName(int? environmentId)
        {
            if (!environmentId.HasValue)
                return null;

            return this.environmentIdToName.Value.GetValueOrDefault(environmentId.Value);
        }
        public string GetApplicationName(int? applicationId)
        {
            if (!applicationId.HasValue)
                return null;

            return this.applicationIdToName.Value.GetValueOrDefault(applicationId.Value);
        }
        public string GetApplicationGroupName(int? applicationGroupId)
        {
            if (!applicationGroupId.HasValue)
                return null;

            return this.applicationGroupIdToName.Value.GetValueOrDefault(applicationGroupId.Value);
        }

        /// <summary>
        /// These return null for a null name or for a name not in the cache. Matching ignores case,
        /// so "WEB01" finds a server named "web01".
        /// </summary>
        public int? GetServerId(string serverName) => TryGetId(this.serverNameToId.Value, serverName);
        public int? GetRoleId(string roleName) => TryGetId(this.roleNameToId.Value, roleName);
        public int? GetEnvironmentId(string environmentName) => TryGetId(this.environmentNameToId.Value, environmentName);
        public int? GetApplicationId(string applicationName) => TryGetId(this.applicationNameToId.Value, applicationName);
        public int? GetApplicationGroupId(string applicationGroupName) => TryGetId(this.applicationGroupNameToId.Value, applicationGroupName);

        public ResolvedVariable ResolveScopedVariable(ScopedVariableJsonModel variable)
        {
            // A null or empty name yields no id and is accepted as no scope, but a non-empty name
            // with no match is rejected. For example, Server "web99" with no such server throws a
            // 400, while Server "" just leaves ServerId null.
            var serverId = this.GetServerId(variable.Server);
            if (!string.IsNullOrEmpty(variable.Server) && !serverId.HasValue)
                throw new HttpException(400, $"Invalid server \"{variable.Server}\" on {variable.Name} variable.");

            var roleId = this.GetRoleId(variable.ServerRole);
            if (!string.IsNullOrEmpty(variable.ServerRole) && !roleId.HasValue)
                throw new HttpException(400, $"Invalid role \"{variable.ServerRole}\" on {variable.Name} variable.");

            var environmentId = this.GetEnvironmentId(variable.Environment);
            if (!string.IsNullOrEmpty(variable.Environment) && !environmentId.HasValue)
                throw new HttpException(400, $"Invalid environment \"{variable.Environment}\" on {variable.Name} variable.");

            // The ?? chain is null only when all three ids are null, so at least one of server,
            // role or environment must resolve.
            if ((serverId ?? roleId ?? environmentId) == null)
                throw new HttpException(400, "Variable " + variable.Name + " is missing server, role, and environment properties.");

            // Application and application group ids are always null here because the JSON model
            // has no such properties.
            return new ResolvedVariable(variable.Name, serverId, roleId, environmentId, null, null);
        }

        private SortedList<int, string> GetServers()
        {
            // Inactive servers are included so that their names still resolve.
            return this.db.Servers_GetServersSlim(IncludeInactive_Indicator: true)
                .ToSortedList(s => s.Server_Id, s => s.Server_Name);
        }
        private SortedList<int, string> GetRoles()
        {
            return this.db.ServerRoles_GetServerRolesSlim()
                .ToSortedList(r => r.ServerRole_Id, s => s.ServerRole_Name);
        }
        private SortedList<int, string> GetEnvironments()
        {
            return this.db.Environments_GetEnvironments()
                .ToSortedList(e => e.Environment_Id, e => e.Environment_Name);
        }
        private SortedList<int, string> GetApplications()
        {
            return [];
        }
        private SortedList<int, string> GetApplicationGroups()
        {
            return [];
        }

        private static Dictionary<string, int> GetReverseLookup(SortedList<int, string> source)
        {
            // The sorted list is iterated by ascending id and later entries overwrite earlier
            // ones, so names that differ only in case map to the highest id. With "Web" at id 3
            // and "web" at id 7, looking up either name gives 7.
            var ret = new Dictionary<string, int>(source.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var item in source)
            {
                ret[item.Value] = item.Key;
            }
            return ret;
        }
        private static int? TryGetId(Dictionary<string, int> source, string key)
        {
            // Dictionary.TryGetValue throws on a null key, so null is handled here first.
            if (key == null)
                return null;

            if (!source.TryGetValue(key, out var id))
                return null;

            return id;
        }
    }
}
