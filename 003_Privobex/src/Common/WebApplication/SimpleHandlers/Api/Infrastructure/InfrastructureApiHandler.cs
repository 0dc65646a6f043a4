/*
 * Exposes create, read, update and delete of servers, environments and roles as a JSON HTTP API
 * under /api/infrastructure, guarded by an API key. The request handler reads the entry type,
 * action and optional entry name from the URL path, checks the key's permissions, and works inside
 * one database transaction. It loads a snapshot of all infrastructure first, then either
 * serializes part of it for a list action or hands a nested Entry subclass the snapshot, the URL
 * name and the JSON body to perform the write. Entry subclasses check names against that snapshot,
 * write through the database context, and then store any variables supplied in the body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Otter.Data.DB;
using Privobex.Otter.Infrastructure;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api.Infrastructure
{
    /// <summary>
    /// Matches the base path followed by any sub-path, so all entry types and actions arrive at
    /// this one handler.
    /// </summary>
    [RegexUrl("/api/infrastructure", "(/.*)?")]
    internal sealed class InfrastructureApiHandler : ApiKeySecuredHandler
    {
        /// <summary>
        /// Handles URLs of the form entry-type/action-type[/entry-name]. All three segments are
        /// matched case-insensitively, and any failure is raised as a HandlerException carrying an
        /// HTTP status.
        /// </summary>
        protected override async Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // Two separate 403 cases: no key text sent at all, and key text sent but not resolved
            // to a stored key.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HandlerException(403, "An API key is required to view or update infrastructure.");
            if (apiKey.Key == null)
                throw new HandlerException(403, "The specified API key was not found in the system.");

            // Segments are unescaped one at a time after splitting, so
            // "/api/infrastructure/servers/create/web%2001" yields ["servers", "create", "web
            // 01"].
            var args = context.Request.Url.AbsolutePath
                .Substring("/api/infrastructure".Length)
                .Trim('/')
                .Split('/')
                .Select(Uri.UnescapeDataString)
                .ToArray();
            if (args.Length == 0)
                throw new HandlerException(400, "Missing \"entry-type\" in URL.");
            if (args.Length == 1)
                throw new HandlerException(400, "Missing \"action-type\" in URL.");
            // At most three segments are allowed, so an entry name cannot hold an unescaped slash.
            if (args.Length > 3)
                throw new HandlerException(400, "Unexpected arguments following \"entry-name\" in URL.");

            string entryType = args[0];
            string actionType = args[1];
            string entryName = (args.Length > 2) ? args[2] : null;

            // List works on whole collections, so a name segment is rejected rather than ignored.
            if (string.Equals(actionType, "list", StringComparison.OrdinalIgnoreCase) && entryName != null)
                throw new HandlerException(400, "The \"entry-name\" argument is not valid for a list action.");

            using (var db = new Context())
            {
                // Every action runs in this transaction. The commit at the end is reached only
                // when no exception was thrown, so a failed create, update or delete never commits
                // its partial writes, such as the entry saved but only some of its variables.
                db.BeginTransaction();

                // One snapshot serves both the list output and every name lookup and existence
                // check in Entry. It is not reloaded after writes made later in this request.
                var infrastructure = new AllInfrastructureJsonModel(await db.Infrastructure_GetInfrastructureAsync());

                if (string.Equals(actionType, "list", StringComparison.OrdinalIgnoreCase))
                {
                    // Method and permission checks come before the entry-type switch, so a wrong
                    // method or missing right is reported even when the entry type is invalid.
                    SharedApiHandler.EnsureMethod(context, "GET", "POST");
                    if (!apiKey.Key.CanViewInfrastructure)
                        throw new HandlerException(403, "The specified API key does not permit viewing infrastructure.");
                    // "all" returns the whole snapshot model. Any other unknown type falls to the
                    // null default, which becomes the 400 below.
                    var data = AH.Switch<string, object>(entryType, StringComparer.OrdinalIgnoreCase)
                        .Case("servers", infrastructure.Servers)
                        .Case("environments", infrastructure.Environments)
                        .Case("roles", infrastructure.Roles)
                        .Case("all", infrastructure)
                        .Default(null)
                        .End();
                    if (data == null)
                        throw new HandlerException(400, "Invalid \"entry-type\" in URL.");

                    context.Response.ContentType = "application/json";
                    // The final true keeps the output stream open when the writer is disposed, so
                    // the response stream stays usable after serialization.
                    using (var streamWriter = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                        new JsonSerializer().Serialize(streamWriter, data);
                }
                else if (string.Equals(actionType, "create", StringComparison.OrdinalIgnoreCase))
                {
                    SharedApiHandler.EnsureMethod(context, "POST", "PUT");
                    if (!apiKey.Key.CanUpdateInfrastructure)
                        throw new HandlerException(403, "The specified API key does not permit creating or updating infrastructure.");

                    // The request body is read as JSON and deserialized inside Entry.Get into the
                    // model type chosen by entry-type.
                    var jsonReader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                    // Entry.Get sits outside the try block, so an invalid entry type keeps its 400
                    // status and is not turned into a 422.
                    var action = Entry.Get(entryType, entryName, infrastructure, jsonReader, db);
                    // Every exception from the action, including a HandlerException it throws
                    // itself, is rethrown as a 422 that keeps only the original message.
                    try
                    {
                        await action.CreateAsync();
                    }
                    catch (Exception ex)
                    {
                        throw new HandlerException(422, ex.Message);
                    }

                    // 201 tells the caller a new entry was made; update and delete answer 200.
                    context.Response.StatusCode = 201;
                }
                else if (string.Equals(actionType, "update", StringComparison.OrdinalIgnoreCase))
                {
                    SharedApiHandler.EnsureMethod(context, "POST", "PUT");
                    if (!apiKey.Key.CanUpdateInfrastructure)
                        throw new HandlerException(403, "The specified API key does not permit creating or updating infrastructure.");

                    var jsonReader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                    var action = Entry.Get(entryType, entryName, infrastructure, jsonReader, db);
                    try
                    {
                        await action.UpdateAsync();
                    }
                    catch (Exception ex)
                    {
                        throw new HandlerException(422, ex.Message);
                    }

                    context.Response.StatusCode = 200;
                }
                else if (string.Equals(actionType, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    SharedApiHandler.EnsureMethod(context, "POST", "DELETE");
                    if (!apiKey.Key.CanUpdateInfrastructure)
                        throw new HandlerException(403, "The specified API key does not permit deleting infrastructure.");
                    // Unlike create and update, delete needs a name from the URL because no body
                    // is read to supply one.
                    if (string.IsNullOrEmpty(entryName))
                        throw new HandlerException(400, "Missing entry-name.");

                    // A null reader means no body is deserialized, so Data stays null for a
                    // delete.
                    var action = Entry.Get(entryType, entryName, infrastructure, null, db);
                    try
                    {
                        await action.DeleteAsync();
                    }
                    catch (Exception ex)
                    {
                        throw new HandlerException(422, ex.Message);
                    }

                    context.Response.StatusCode = 200;
                }
                else
                {
                    throw new HandlerException(400, "Invalid action-type.");
                }

                // Commits only after the action finished without throwing.
                db.CommitTransaction();
            }
        }

        /// <summary>
        /// Base for the per-type actions: holds the shared snapshot, the URL name, the deserialized
        /// body and the database context. Instances come only from Get.
        /// </summary>
        private abstract class Entry
        {
            public AllInfrastructureJsonModel Infrastructure { get; private set; }
            public string Name { get; private set; }
            /// <summary>
            /// Holds the body deserialized as DataType, or null when no reader was given.
            /// </summary>
            public object Data { get; private set; }

            public abstract Type DataType { get; }

            /// <summary>
            /// Set by Get to the request's context, so all writes by an entry join the handler's
            /// transaction.
            /// </summary>
            private Context db;

            /// <summary>
            /// A private constructor means only the nested subclasses can derive from Entry.
            /// </summary>
            private Entry()
            {
            }

            /// <summary>
            /// Maps entry-type to a subclass, then fills in context, name and snapshot before
            /// deserializing, because DataType is only known once the subclass exists.
            /// </summary>
            public static Entry Get(string entryType, string entryName, AllInfrastructureJsonModel allInfrastructure, JsonTextReader reader, Context db)
            {
                var entry = AH.Switch<string, Entry>(entryType, StringComparer.OrdinalIgnoreCase)
                    .Case("servers", () => new Server())
                    .Case("environments", () => new Environment())
                    .Case("roles", () => new Role())
                    .Default(null)
                    .End();

                if (entry == null)
                    throw new HandlerException(400, "Invalid entry-type.");

                entry.db = db;
                entry.Name = entryName;
                entry.Infrastructure = allInfrastructure;

                if (reader != null)
                {
                    entry.Data = new JsonSerializer().Deserialize(reader, entry.DataType);
                }

                return entry;
            }

            public abstract Task CreateAsync();
            public abstract Task UpdateAsync();
            public abstract Task DeleteAsync();

            /// <summary>
            /// Environment entries: a parent environment is resolved by name, and variables are
            /// scoped to the environment id.
            /// </summary>
            public sealed class Environment : Entry
            {
                public override Type DataType => typeof(EnvironmentJsonModel);

                public override async Task CreateAsync()
                {
                    // The duplicate check uses the snapshot, compares case-insensitively, and runs
                    // before the body is used.
                    if (this.Infrastructure.Environments.Any(e => string.Equals(e.Name, Name, StringComparison.OrdinalIgnoreCase)))
                        throw new HandlerException(422, $"Environment {Name} already exists.");

                    var data = (EnvironmentJsonModel)this.Data;

                    EnvironmentJsonModel parentEnvironment = null;
                    if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                    {
                        // An empty or missing parent name means a top-level environment. A name
                        // that is given must match an existing environment.
                        parentEnvironment = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase));
                        if (parentEnvironment == null)
                            throw new HandlerException(422, $"Parent environment {data.ParentEnvironmentName} does not exist.");
                    }

                    // The id comes from the database and is written back into the body model
                    // because SetVariablesAsync reads data.Id. Running the two steps in the other
                    // order would attach variables to no environment.
                    data.Id = (await this.db.Environments_CreateOrUpdateEnvironmentAsync(this.Name, null, parentEnvironment?.Id).ConfigureAwait(false)).Value;

                    await SetVariablesAsync().ConfigureAwait(false);
                }
                /// <summary>
                /// Updates parent and variables of an existing environment, found by its URL name.
                /// </summary>
                public override async Task UpdateAsync()
                {
                    var env = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (env == null)
                        throw new HandlerException(422, $"Environment {Name} does not exist.");

                    var data = (EnvironmentJsonModel)this.Data;

                    EnvironmentJsonModel parentEnvironment = null;
                    if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                    {
                        // Only direct self-parenting is rejected here; the check compares names,
                        // not ids.
                        if (string.Equals(this.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))
                            throw new HandlerException(422, "Environment cannot be its own parent.");

                        parentEnvironment = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase));
                        if (parentEnvironment == null)
                            throw new HandlerException(422, $"Parent environment {data.ParentEnvironmentName} does not exist.");
                    }

                    // The model reports whether the parent was set in the body. If it was, the
                    // resolved id is used, and an empty name gives null, which clears the parent.
                    // If not, the environment's current parent is looked up by name, so omitting
                    // the field keeps the parent it already has.
                    int? parentEnvId;
                    if (data.ParentEnvironmentSet)
                        parentEnvId = parentEnvironment?.Id;
                    else
                        parentEnvId = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, env.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))?.Id;

                    await this.db.Environments_CreateOrUpdateEnvironmentAsync(this.Name, null, parentEnvId, env.Id).ConfigureAwait(false);
                    data.Id = env.Id;
                    await SetVariablesAsync().ConfigureAwait(false);
                }
                /// <summary>
                /// An unknown name is not an error: nothing is deleted and the handler still
                /// answers 200.
                /// </summary>
                public override async Task DeleteAsync()
                {
                    var env = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (env != null)
                        await db.Environments_DeleteEnvironmentAsync(env.Id).ConfigureAwait(false);
                }

                /// <summary>
                /// Each variable is created or updated with its value stored as UTF-8 bytes, and
                /// the environment id goes in the fifth argument. Variables not named in the body
                /// are left untouched.
                /// </summary>
                private async Task SetVariablesAsync()
                {
                    var data = (EnvironmentJsonModel)this.Data;
                    if (data.Variables != null)
                    {
                        foreach (var variable in data.Variables)
                        {
                            await this.db.Variables_CreateOrUpdateVariableAsync(variable.Key, variable.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value), null, data.Id, null, null, null, variable.Value.Sensitive, false, null).ConfigureAwait(false);
                        }
                    }
                }
            }
            /// <summary>
            /// Role entries: only the name and variables are written, and variables are scoped to
            /// the role id.
            /// </summary>
            public sealed class Role : Entry
            {
                public override Type DataType => typeof(RoleJsonModel);
                public override async Task CreateAsync()
                {
                    if (this.Infrastructure.Roles.Any(r => string.Equals(r.Name, Name, StringComparison.OrdinalIgnoreCase)))
                        throw new HandlerException(422, $"Role {Name} already exists.");

                    var data = (RoleJsonModel)this.Data;

                    // A new role is created by name alone. The returned id is stored in data.Id
                    // before the variables are written, so they attach to this role.
                    data.Id = (await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(Name, null, null, null, null, null, null).ConfigureAwait(false)).Value;
                    await SetVariablesAsync().ConfigureAwait(false);
                }
                public override async Task UpdateAsync()
                {
                    var role = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (role == null)
                        throw new HandlerException(422, $"Role {Name} does not exist.");

                    var data = (RoleJsonModel)this.Data;

                    // Passing the existing role id as the last argument makes this an update of
                    // that role rather than a new one.
                    await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(this.Name, null, null, null, null, null, role.Id).ConfigureAwait(false);
                    data.Id = role.Id;
                    await SetVariablesAsync().ConfigureAwait(false);
                }
                /// <summary>
                /// A missing role is ignored in the same way as a missing environment.
                /// </summary>
                public override async Task DeleteAsync()
                {
                    var role = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (role != null)
                        await db.ServerRoles_DeleteServerRoleAsync(role.Id).ConfigureAwait(false);
                }

                /// <summary>
                /// Same as the environment variant, but the role id goes in the sixth argument.
                /// </summary>
                private async Task SetVariablesAsync()
                {
                    var data = (RoleJsonModel)this.Data;
                    if (data.Variables != null)
                    {
                        foreach (var variable in data.Variables)
                        {
                            await this.db.Variables_CreateOrUpdateVariableAsync(variable.Key, variable.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value), null, null, data.Id, null, null, variable.Value.Sensitive, false, null).ConfigureAwait(false);
                        }
                    }
                }
            }
            /// <summary>
            /// Server entries: role and environment names in the body are turned into id lists, and
            /// variables are scoped to the server id.
            /// </summary>
            public sealed class Server : Entry
            {
                public override Type DataType => typeof(ServerJsonModel);
                public override async Task CreateAsync()
                {
                    // The duplicate check uses the URL name, while the stored name prefers
                    // data.Name. A body name that differs from the URL name is therefore not
                    // checked against existing servers.
                    if (this.Infrastructure.Servers.Any(s => string.Equals(s.Name, Name, StringComparison.OrdinalIgnoreCase)))
                        throw new HandlerException(422, $"Server {Name} already exists.");

                    var data = (ServerJsonModel)this.Data;
                    // C# evaluates arguments left to right, so GetRolesCsv runs before
                    // GetEnvironmentsCsv. An unknown role is reported before an unknown
                    // environment, and both are checked before anything is written.
                    data.Id =
                        (await
                            this.db.Servers_CreateOrUpdateServerAsync(
                                data?.Name ?? this.Name,
                                ServerJsonModel.GetDriftCode(data.Drift), 
                                null, 
                                this.GetRolesCsv(), 
                                this.GetEnvironmentsCsv(), 
                                data.GetAgentXml(), 
                                null, 
                                data.Active == null ? (bool?)null : (bool)data.Active
                            ).ConfigureAwait(false)).Value;
                    await SetVariablesAsync().ConfigureAwait(false);
                }
                /// <summary>
                /// Updates an existing server found by its URL name.
                /// </summary>
                public override async Task UpdateAsync()
                {
                    var server = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (server == null)
                        throw new HandlerException(422, $"Server {Name} does not exist.");

                    var data = (ServerJsonModel)this.Data;

                    // The agent XML argument is null here, unlike on create. Drift falls back to
                    // the server's current value when the body omits it.
                    await this.db.Servers_CreateOrUpdateServerAsync(
                        data?.Name ?? this.Name, 
                        ServerJsonModel.GetDriftCode(data?.Drift ?? server?.Drift), 
                        null, 
                        this.GetRolesCsv(), 
                        this.GetEnvironmentsCsv(), 
                        null, 
                        null, 
                        data.Active == null ? (bool?)null : (bool)data.Active,
                        null,
                        server.Id
                    ).ConfigureAwait(false);
                    // The server id is copied into the body model so SetVariablesAsync attaches
                    // variables to this server.
                    data.Id = server.Id;
                    await SetVariablesAsync().ConfigureAwait(false);
                }
                /// <summary>
                /// A missing server is ignored in the same way as the other types.
                /// </summary>
                public override async Task DeleteAsync()
                {
                    var server = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, Name, StringComparison.OrdinalIgnoreCase));
                    if (server != null)
                        await db.Servers_DeleteServerAsync(server.Id).ConfigureAwait(false);
                }

                /// <summary>
                /// Same as the other variants, but the server id goes in the fourth argument.
                /// </summary>
                private async Task SetVariablesAsync()
                {
                    var data = (ServerJsonModel)this.Data;
                    if (data.Variables != null)
                    {
                        foreach (var variable in data.Variables)
                        {
                            await this.db.Variables_CreateOrUpdateVariableAsync(variable.Key, variable.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value), data.Id, null, null, null, null, variable.Value.Sensitive, false, null).ConfigureAwait(false);
                        }
                    }
                }
                /// <summary>
                /// Returns null when the body has no environments list, and an empty string for an
                /// empty list. Names ["Prod", "Test"] with ids 3 and 7 give "3,7". An unknown name
                /// stops the whole request with a 422.
                /// </summary>
                private string GetEnvironmentsCsv()
                {
                    var data = (ServerJsonModel)this.Data;
                    if (data.Environments == null)
                        return null;
                    var sb = new List<int>(data.Environments.Length);
                    foreach (var name in data.Environments)
                    {
                        var env = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (env == null)
                            throw new HandlerException(422, "Unknown environment: " + name);
                        sb.Add(env.Id);
                    }
                    return string.Join(",", sb);
                }
                /// <summary>
                /// Same conversion for roles: null for an absent list, comma-joined ids otherwise,
                /// and a 422 on the first unknown role name.
                /// </summary>
                private string GetRolesCsv()
                {
                    var data = (ServerJsonModel)this.Data;
                    if (data.Roles == null)
                        return null;
                    var sb = new List<int>(data.Roles.Length);
                    foreach (var name in data.Roles)
                    {
                        var role = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (role == null)
                            throw new HandlerException(422, "Unknown role: " + name);
                        sb.Add(role.Id);
                    }
                    return string.Join(",", sb);
                }
            }
        }
    }
}
