/*
 * Holds the full set of servers, environments and roles as one JSON document, built either from
 * database query results or by deserializing JSON. The database constructor links rows by their
 * ids, while the JSON form links servers to environments and roles by name. ValidateForImport
 * replaces missing arrays with empty ones and then checks those names. Equality delegates to
 * InfrastructureModelBase.AreEquivalent for each collection. Text and stream input and output all
 * go through the source-generated InfrastructureJsonContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB.Outputs;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Infrastructure
{
    /// <summary>
    /// Represents all infrastructure information including servers, environments, server roles, variables, and more.
    /// </summary>
    [Newtonsoft.Json.JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy), ItemNullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public sealed class AllInfrastructureJsonModel : IEquatable<AllInfrastructureJsonModel>
    {
        /// <summary>
        /// Leaves all three arrays null; ValidateForImport later turns null arrays into empty ones.
        /// </summary>
        public AllInfrastructureJsonModel()
        {
        }

        public AllInfrastructureJsonModel(Infrastructure_GetInfrastructure infrastructure)
        {
            // Group joins keep every server even when nothing matches, so a server with no
            // environment links gets an empty sequence. The link rows are then inner-joined to
            // Environments_Slim and ServerRoles_Slim, so a link whose id has no matching row is
            // dropped rather than failing. Variables are attached where their Server_Id equals the
            // server's id.
            this.Servers = (
                from s in infrastructure.Servers_Slim
                join e in infrastructure.EnvironmentServers on s.Server_Id equals e.Server_Id into envs
                join r in infrastructure.ServerRoleServers_Slim on s.Server_Id equals r.Server_Id into roles
                join v in infrastructure.Variables on s.Server_Id equals v.Server_Id into vars
                select new ServerJsonModel(
                    s,
                    from se in envs
                    join e in infrastructure.Environments_Slim on se.Environment_Id equals e.Environment_Id
                    select e,
                    from sr in roles
                    join r in infrastructure.ServerRoles_Slim on sr.ServerRole_Id equals r.ServerRole_Id
                    select r,
                    vars
                )
            ).ToArray();

            // Each environment gets the variables whose Environment_Id matches its own.
            this.Environments = (
                from e in infrastructure.Environments_Slim
                join v in infrastructure.Variables on e.Environment_Id equals v.Environment_Id into vars
                select new EnvironmentJsonModel(e, vars)
            ).ToArray();

            // Roles get their dependency rows and variables matched on ServerRole_Id; roles with
            // neither still appear with empty groups.
            Roles = (
                from r in infrastructure.ServerRoles_Slim
                join d in infrastructure.ServerRoleDependencies_Extended on r.ServerRole_Id equals d.ServerRole_Id into deps
                join v in infrastructure.Variables on r.ServerRole_Id equals v.ServerRole_Id into vars
                select new RoleJsonModel(r, deps, vars)
            ).ToArray();
        }

        /// <summary>
        /// Gets or sets the servers.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ServerJsonModel[] Servers { get; set; }
        /// <summary>
        /// Gets or sets the environments.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public EnvironmentJsonModel[] Environments { get; set; }
        /// <summary>
        /// Gets or sets the roles.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RoleJsonModel[] Roles { get; set; }

        /// <summary>
        /// ReferenceEquals also covers both arguments being null, while one null and one not gives
        /// false. Otherwise the three collections are compared in turn, and the first mismatch ends
        /// the check.
        /// </summary>
        public static bool Equals(AllInfrastructureJsonModel model1, AllInfrastructureJsonModel model2)
        {
            if (ReferenceEquals(model1, model2))
                return true;
            if (model1 == null || model2 == null)
                return false;

            return InfrastructureModelBase.AreEquivalent(model1.Servers, model2.Servers)
                && InfrastructureModelBase.AreEquivalent(model1.Environments, model2.Environments)
                && InfrastructureModelBase.AreEquivalent(model1.Roles, model2.Roles);
        }
        public bool Equals(AllInfrastructureJsonModel other)
        {
            return Equals(this, other);
        }
        public override bool Equals(object obj)
        {
            // An argument of any other type becomes null through the as cast and so compares
            // unequal.
            return this.Equals(obj as AllInfrastructureJsonModel);
        }
        public override int GetHashCode()
        {
            // Packs the three array lengths into one int, treating null as zero: 3 servers, 2
            // environments and 5 roles give 3<<20 | 2<<10 | 5 = 3147781.
            return (Servers?.Length ?? 0) << 20 | (Environments?.Length ?? 0) << 10 | (Roles?.Length ?? 0);
        }
        public override string ToString()
        {
            // Serializes with System.Text.Json, so the Newtonsoft attributes on the class do not
            // apply here; null arrays are left out through their JsonIgnore condition.
            return JsonSerializer.Serialize(this, InfrastructureJsonContext.Default.AllInfrastructureJsonModel);
        }

        /// <summary>
        /// Creates an instance from json.
        /// </summary>
        public static AllInfrastructureJsonModel Import(string json)
        {
            // Deserializes without any checks, so ValidateForImport has to be called separately
            // before the model is relied on. JSON text of null yields a null result.
            return JsonSerializer.Deserialize<AllInfrastructureJsonModel>(json, InfrastructureJsonContext.Default.AllInfrastructureJsonModel);
        }
        public static AllInfrastructureJsonModel Import(Stream stream)
        {
            return JsonSerializer.Deserialize<AllInfrastructureJsonModel>(stream, InfrastructureJsonContext.Default.AllInfrastructureJsonModel);
        }
        public void Write(Stream stream)
        {
            JsonSerializer.Serialize(stream, this, InfrastructureJsonContext.Default.AllInfrastructureJsonModel);
        }

        /// <summary>
        /// Each step depends on the one before it. Null arrays become empty so the loops below
        /// never see null. Uniqueness is checked before the name sets are built, since a null item
        /// would otherwise fail inside Select and duplicate names would merge silently in the set.
        /// Names match ignoring case, so a server listing "prod" is accepted when an environment is
        /// named "Prod". Each entry's own ValidateForImport runs before its cross references are
        /// checked, and the first problem throws InvalidOperationException.
        /// </summary>
        public void ValidateForImport()
        {
            this.Servers ??= [];
            this.Environments ??= [];
            Roles ??= [];

            ValidateUniqueNames(this.Servers, "server");
            ValidateUniqueNames(this.Environments, "environment");
            ValidateUniqueNames(Roles, "role");

            var validEnvironmentNames = this.Environments.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var validRoleNames = Roles.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var server in this.Servers)
            {
                server.ValidateForImport();

                var invalid = GetFirstInvalidName(server.Environments, validEnvironmentNames);
                if (invalid != null)
                    throw new InvalidOperationException($"Unknown environment \"{invalid}\" specified in server {server.Name}.");

                invalid = GetFirstInvalidName(server.Roles, validRoleNames);
                if (invalid != null)
                    throw new InvalidOperationException($"Unknown role \"{invalid}\" specified in server {server.Name}.");
            }

            foreach (var env in this.Environments)
            {
                env.ValidateForImport();

                // Runs after env.ValidateForImport, which turns an empty parent name into null; a
                // null parent means no parent and is not looked up.
                if (!string.IsNullOrEmpty(env.ParentEnvironmentName) && !validEnvironmentNames.Contains(env.ParentEnvironmentName))
                    throw new InvalidOperationException($"Unknown parent environment \"{env.ParentEnvironmentName}\" specified in environment {env.Name}.");
            }

            foreach (var role in Roles)
            {
                role.ValidateForImport();
            }
        }

        /// <summary>
        /// Rejects null items, null or empty names, and names that are equal apart from case; the
        /// exception names the first offender in array order.
        /// </summary>
        private static void ValidateUniqueNames(InfrastructureModelBase[] items, string typeName)
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item == null)
                    throw new InvalidOperationException("Null value in list of " + typeName + "s.");
                if (string.IsNullOrEmpty(item.Name))
                    throw new InvalidOperationException("Missing name of " + typeName + ".");
                if (!known.Add(item.Name))
                    throw new InvalidOperationException("Duplicate " + typeName + ": " + item.Name);
            }
        }
        /// <summary>
        /// Returns the first name not found in validNames, or null when every name is found or
        /// names is empty.
        /// </summary>
        private static string GetFirstInvalidName(IEnumerable<string> names, HashSet<string> validNames)
        {
            foreach (var name in names)
            {
                if (!validNames.Contains(name))
                    return name;
            }

            return null;
        }
    }
}
