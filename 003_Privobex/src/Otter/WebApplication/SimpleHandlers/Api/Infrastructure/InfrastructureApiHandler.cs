/*
 * Exposes an API-key-protected HTTP endpoint that lists, creates, updates and deletes servers,
 * environments and server roles. The request path is split into an entry type, an action type and
 * an optional entry name, and the key's view or update permission is checked for the action. Each
 * request loads the whole infrastructure once inside a database transaction and shares it with the
 * nested Entry classes for name lookups. Create and update read the JSON request body into the
 * matching model before the call. The transaction is committed only when no exception escapes the
 * request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Privobex.Otter.ApiKeys;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Infrastructure;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Infrastructure;

/// <summary>
/// Matches the base path with or without a trailing "/..." suffix, so the entry type, action and
/// name all arrive as path segments.
/// </summary>
[RegexUrl("/api/infrastructure", "(/.*)?")]
internal sealed class InfrastructureApiHandler : ApiKeySecuredHandler
{
    /// <summary>
    /// Its length is used to cut the base prefix off the request path before the remaining segments
    /// are parsed.
    /// </summary>
    private const string API_BASE_URL = "/api/infrastructure";
    private const string ACTION_LIST = "list";
    private const string ACTION_CREATE = "create";
    private const string ACTION_UPDATE = "update";
    private const string ACTION_DELETE = "delete";
    /// <summary>
    /// Entry-type segments are compared case-insensitively, so "Servers" and "servers" select the
    /// same branch.
    /// </summary>
    private const string ENTRY_TYPE_SERVERS = "servers";
    private const string ENTRY_TYPE_ENVIRONMENTS = "environments";
    private const string ENTRY_TYPE_ROLES = "roles";
    private const string ENTRY_TYPE_ALL = "all";

    /// <summary>
    /// Order is key checks, then path parsing, then one transaction covering lookup, permission
    /// check and the change, with commit last.
    /// </summary>
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, ApiKeySecuredHandler.WrappedApiKey apiKey)
    {
        if (string.IsNullOrEmpty(apiKey.KeyText))
            throw new HttpException(403, "An API key is required to view or update infrastructure.");

        if (apiKey.Key == null)
            throw new HttpException(403, "The specified API key was not found in the system.");

        // Example: "/api/infrastructure/servers/create/web%2001" leaves
        // "/servers/create/web%2001", trims to "servers/create/web%2001" and unescapes to
        // ["servers", "create", "web 01"]. A bare "/api/infrastructure" gives one empty segment.
        var urlArgs = context.Request.Url.AbsolutePath[API_BASE_URL.Length..].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (urlArgs.Length == 0)
            throw new HttpException(400, "Missing \"entry-type\" in URL.");
        // With one segment, such as "/api/infrastructure/servers", only the entry type is known,
        // so the request is rejected before any database work.
        if (urlArgs.Length == 1)
            throw new HttpException(400, "Missing \"action-type\" in URL.");
        if (urlArgs.Length > 3)
            throw new HttpException(400, "Unexpected arguments following \"entry-name\" in URL.");

        var entryType = urlArgs[0];
        var actionType = urlArgs[1];
        // Two segments leave entryName null; create and update still pass it on, and delete
        // rejects it later.
        var entryName = urlArgs.Length > 2 ? urlArgs[2] : null;
        // Listing filters by the "name" query-string value instead of a path segment, so a third
        // segment is refused here.
        if (string.Equals(actionType, ACTION_LIST, StringComparison.OrdinalIgnoreCase) && entryName != null)
            throw new HttpException(400, "The \"entry-name\" argument is not valid for a list action.");

        using (var db = new Context())
        {
            // Commit happens only at the end of this block, so any exception thrown below skips it
            // and nothing is committed.
            db.BeginTransaction();
            
            var name = context.Request.QueryString["name"];
            
            // The full snapshot serves both list output and every name lookup in the Entry
            // classes, so lookups see the state as of this read.
            var result = await db.Infrastructure_GetInfrastructureAsync();
            var allInfrastructure = new AllInfrastructureJsonModel(result);

            if (string.Equals(actionType, ACTION_LIST, StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "GET", "POST");

                if (!apiKey.Key.CanViewInfrastructure())
                    throw new HttpException(403, "The specified API key does not permit viewing infrastructure.");

                // The Where filters are lazy and run during serialization; a blank name keeps
                // every item, and a name matches case-insensitively. The "all" case returns the
                // whole model and ignores the name filter. An unknown type yields null, reported
                // as 400 just below. A filter matching nothing yields an empty sequence, which is
                // not null.
                object? resultObj = AH.Switch<string, object?>(entryType, StringComparer.OrdinalIgnoreCase)
                    .Case(ENTRY_TYPE_SERVERS, allInfrastructure.Servers.Where(s => string.IsNullOrWhiteSpace(name) || s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .Case(ENTRY_TYPE_ENVIRONMENTS, allInfrastructure.Environments.Where(s => string.IsNullOrWhiteSpace(name) || s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .Case(ENTRY_TYPE_ROLES, allInfrastructure.Roles.Where(s => string.IsNullOrWhiteSpace(name) || s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .Case(ENTRY_TYPE_ALL, allInfrastructure)
                    .Default(null)
                    .End();

                if (resultObj == null)
                    throw new HttpException(400, "Invalid \"entry-type\" in URL.");

                context.Response.ContentType = "application/json";
                // leaveOpen is true so disposing the writer flushes the JSON without closing the
                // shared output stream.
                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                    new JsonSerializer().Serialize(writer, resultObj);
            }
            else if (string.Equals(actionType, ACTION_CREATE, StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "POST", "PUT");

                if (!apiKey.Key.CanUpdateInfrastructure())
                    throw new HttpException(403, "The specified API key does not permit creating or updating infrastructure.");

                // The body is read as UTF-8 JSON and deserialized inside Entry.Get into the model
                // type chosen by the entry type.
                var requestReader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                // Get sits outside the try, so an invalid entry type keeps its 400 status instead
                // of being turned into 422.
                var entry = Entry.Get(entryType, entryName, allInfrastructure, requestReader, db);
                try
                {
                    await entry.CreateAsync();

                    context.Response.StatusCode = 201; // Created
                }
                catch (Exception ex)
                {
                    // Every failure inside the action, including 422 HttpExceptions such as
                    // "already exists", is reissued as 422 with the same message.
                    throw new HttpException(422, ex.Message);
                }
            }
            else if (string.Equals(actionType, ACTION_UPDATE, StringComparison.OrdinalIgnoreCase))
            {
                StandardApiHandler.EnsureMethod(context, "POST", "PUT");

                if (!apiKey.Key.CanUpdateInfrastructure())
                    throw new HttpException(403, "The specified API key does not permit creating or updating infrastructure.");
                var requestReader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding));
                // The URL name is what identifies the existing record; the lookup inside
                // UpdateAsync fails with 422 when no item has that name.
                var entry = Entry.Get(entryType, entryName!, allInfrastructure, requestReader, db);
                try
                {
                    await entry.UpdateAsync();

                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    throw new HttpException(422, ex.Message);
                }
            }
            else if (string.Equals(actionType, ACTION_DELETE, StringComparison.OrdinalIgnoreCase))
            {
                // Delete accepts POST or the DELETE verb and, unlike create and update, reads no
                // request body.
                StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                if (!apiKey.Key.CanUpdateInfrastructure())
                    throw new HttpException(403, "The specified API key does not permit deleting infrastructure.");

                if (string.IsNullOrEmpty(entryName))
                    throw new HttpException(400, "Missing entry-name.");

                // A null reader leaves Data null, which delete never reads.
                var entry = Entry.Get(entryType, entryName, allInfrastructure, null, db);
                try
                {
                    // Deleting a name that does not exist does nothing and still answers 200.
                    await entry.DeleteAsync();

                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    throw new HttpException(422, ex.Message);
                }
            }
            else
            {
                throw new HttpException(400, "Invalid action-type.");
            }

            // Reached only after the chosen action finished without throwing.
            db.CommitTransaction();
        }
    }
    /// <summary>
    /// Forwards the request and response details to the API-key request log, converting the request
    /// time to UTC.
    /// </summary>
    protected override Task LogRequestAsync(LogRequestInput request)
    {
        return ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);
    }
    /// <summary>
    /// Resolves a key by its name; returns true only when the lookup found a record, otherwise key
    /// is null.
    /// </summary>
    protected override bool TryGetApiKey(string name, [MaybeNullWhen(false)] out IApiKeyData key)
    {
        key = Privobex.Otter.Data.DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }

    /// <summary>
    /// Holds one request's target: the URL name, the deserialized body and the shared snapshot and
    /// context. Its private constructor lets only the nested Server, Environment and Role classes
    /// derive from it.
    /// </summary>
    private abstract class Entry
    {
        /// <summary>
        /// Set only by Get; each subclass writes through this context inside the handler's
        /// transaction.
        /// </summary>
        private Context db;

        private Entry()
        {
        }

        public AllInfrastructureJsonModel Infrastructure { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Either a ServerJsonModel, RoleJsonModel, or EnvironmentJsonModel
        /// </summary>
        public object? Data { get; private set; }
        /// <summary>
        /// Tells Get which JSON model to deserialize the body into.
        /// </summary>
        public abstract Type DataType { get; }

        public abstract Task CreateAsync();
        public abstract Task UpdateAsync();
        public abstract Task DeleteAsync();

        /// <summary>
        /// Builds the subclass for the entry type and fills its name, snapshot, context and, when a
        /// reader is given, its Data. Name may be null for create and update calls with two path
        /// segments.
        /// </summary>
        public static Entry Get(string entryType, string? entryName, AllInfrastructureJsonModel allInfrastructure, JsonTextReader? reader, Context db)
        {
            // All three case arguments are constructed before the switch runs; only the matching
            // instance is kept.
            var entry = AH.Switch<string, Entry?>(entryType, StringComparer.OrdinalIgnoreCase)
                .Case(ENTRY_TYPE_SERVERS, new Server())
                .Case(ENTRY_TYPE_ENVIRONMENTS, new Environment())
                .Case(ENTRY_TYPE_ROLES, new Role())
                .Default(null)
                .End();

            if (entry == null)
                throw new HttpException(400, "Invalid entry-type.");

            entry.db = db;
            entry.Name = entryName!;
            entry.Infrastructure = allInfrastructure;
            if (reader != null)
                entry.Data = new JsonSerializer().Deserialize(reader, entry.DataType);

            return entry;
        }

        public sealed class Environment : Entry
        {
            public override Type DataType => typeof(EnvironmentJsonModel);

            /// <summary>
            /// Rejects a duplicate name case-insensitively, resolves the optional parent by name,
            /// inserts with a null id, then writes variables.
            /// </summary>
            public override async Task CreateAsync()
            {
                if (this.Infrastructure.Environments.Any(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, $"Environment {this.Name} already exists.");

                var data = (EnvironmentJsonModel)this.Data!;
                EnvironmentJsonModel parent = null;
                if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                {
                    parent = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(422, $"Parent environment {data.ParentEnvironmentName} does not exist.");
                }

                // The new id is stored on the model first because SetVariablesAsync reads data.Id
                // to attach the variables to this environment.
                data.Id = (await this.db.Environments_CreateOrUpdateEnvironmentAsync(this.Name, null, parent?.Id).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
            }
            public override async Task UpdateAsync()
            {
                var environment = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(422, $"Environment {this.Name} does not exist.");
                var data = (EnvironmentJsonModel)this.Data!;

                EnvironmentJsonModel parent = null;
                if (!string.IsNullOrEmpty(data.ParentEnvironmentName))
                {
                    // A self-parent check is done here; in create the name cannot already exist,
                    // so it cannot match a stored parent.
                    if (string.Equals(this.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))
                        throw new HttpException(422, "Environment cannot be its own parent.");

                    parent = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, data.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(422, $"Parent environment {data.ParentEnvironmentName} does not exist.");
                }

                // When the body set the parent, the resolved parent is used, and an empty name
                // clears it. Otherwise the stored parent name is looked up without failing when it
                // is missing, which passes a null id.
                var parentId = data.ParentEnvironmentSet ? parent?.Id : this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, environment.ParentEnvironmentName, StringComparison.OrdinalIgnoreCase))?.Id;
                // Passing the existing id updates that record under the URL name instead of
                // inserting a new one.
                data.Id = (await this.db.Environments_CreateOrUpdateEnvironmentAsync(this.Name, null, parentId, environment.Id).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
            }
            public override async Task DeleteAsync()
            {
                // No match is not an error, which makes deleting an environment that is already
                // gone a no-op.
                var environment = this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (environment != null)
                {
                    await this.db.Environments_DeleteEnvironmentAsync(environment.Id).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Writes each body variable as UTF-8 bytes, scoped by the environment id in the
            /// argument slot where the server and role variants pass their own ids. A null
            /// Variables map writes nothing; variables left out of the body are not touched here.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (EnvironmentJsonModel)this.Data!;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            null,
                            data.Id,
                            null,
                            variable.Value.Sensitive,
                            false
                            ).ConfigureAwait(false);
                    }
                }
            }
        }

        public sealed class Role : Entry
        {
            public override Type DataType => typeof(RoleJsonModel);

            /// <summary>
            /// Same create pattern as Environment, except that dependencies are role names turned
            /// into a comma-separated id list.
            /// </summary>
            public override async Task CreateAsync()
            {
                if (this.Infrastructure.Roles.Any(r => string.Equals(r.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, $"Role {this.Name} already exists.");

                var data = (RoleJsonModel)this.Data!;
                string dependencyDirectIds = null;
                if (data.Dependencies != null)
                {
                    // This is an inner join, so dependency names with no matching role are
                    // dropped. Example: roles web=3 and db=5 with dependencies ["DB", "cache"]
                    // give "5". An empty list gives "", while a missing list passes null.
                    dependencyDirectIds = string.Join(",",
                        this.Infrastructure.Roles.Join(
                            data.Dependencies,
                            r => r.Name,
                            d => d,
                            (r, d) => r.Id,
                            StringComparer.OrdinalIgnoreCase));
                }

                data.Id = (await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(this.Name, null, null, null, dependencyDirectIds, null).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
            }
            public override async Task UpdateAsync()
            {
                // The role is matched by the URL name; its id is what makes the call below an
                // update.
                var role = this.Infrastructure.Roles.FirstOrDefault(e => string.Equals(e.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (role == null)
                {
                    throw new HttpException(422, $"Role {this.Name} does not exist.");
                }

                var data = (RoleJsonModel)this.Data!;

                string dependencyDirectIds = null;
                if (data.Dependencies != null)
                {
                    dependencyDirectIds = string.Join(",",
                        this.Infrastructure.Roles.Join(
                            data.Dependencies,
                            r => r.Name,
                            d => d,
                            (r, d) => r.Id,
                            StringComparer.OrdinalIgnoreCase));
                }

                // Dependencies are rebuilt only from the body; when the body has none, null is
                // passed for them.
                data.Id = (await this.db.ServerRoles_CreateOrUpdateServerRoleAsync(this.Name, null, null, null, dependencyDirectIds, null, role.Id).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
            }
            /// <summary>
            /// Unknown role names are ignored, as in environment delete.
            /// </summary>
            public override async Task DeleteAsync()
            {
                var role = this.Infrastructure.Roles.FirstOrDefault(r => string.Equals(r.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (role != null)
                {
                    await this.db.ServerRoles_DeleteServerRoleAsync(role.Id).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Same as the environment variant, but the role id fills the role slot.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (RoleJsonModel)this.Data!;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            null,
                            null,
                            data.Id,
                            variable.Value.Sensitive,
                            false
                            ).ConfigureAwait(false);
                    }
                }
            }
        }

        public sealed class Server : Entry
        {
            public override Type DataType => typeof(ServerJsonModel);

            /// <summary>
            /// The name from the body takes precedence over the URL segment when saving, while the
            /// duplicate check uses the URL name. Role and environment names are resolved to ids
            /// before the save call runs, so an unknown name aborts before anything is written.
            /// </summary>
            public override async Task CreateAsync()
            {
                if (this.Infrastructure.Servers.Any(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new HttpException(422, $"Server {this.Name} already exists.");

                var data = (ServerJsonModel)this.Data!;
                // Roles and environments are passed as comma-separated id lists, or null when the
                // body omits them; the drift value is mapped through GetDriftCode.
                data.Id = (await this.db.Servers_CreateOrUpdateServerAsync(data?.Name ?? this.Name, ServerJsonModel.GetDriftCode(data.Drift), this.GetRolesCsv(), this.GetEnvironmentsCsv(), data.GetAgentXml(), data.Active, null).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
                // After saving, the service messenger is asked to run the "Server Checker"
                // executer.
                OtterServiceMessenger.RunExecuter("Server Checker");
            }
            public override async Task UpdateAsync()
            {
                var server = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (server == null)
                {
                    throw new HttpException(422, $"Server {this.Name} does not exist.");
                }

                var data = (ServerJsonModel)this.Data!;

                // The stored server is given to the body model before GetAgentXml builds the agent
                // configuration for the save.
                data.SetDefaultAgentConfig(server);

                // Drift falls back to the stored server's value when the body leaves it null; the
                // existing id makes this an update.
                data.Id = (await this.db.Servers_CreateOrUpdateServerAsync(data?.Name ?? this.Name, ServerJsonModel.GetDriftCode(data?.Drift ?? server?.Drift), this.GetRolesCsv(), this.GetEnvironmentsCsv(), data.GetAgentXml(), data.Active, null, server.Id).ConfigureAwait(false)).Value;
                await this.SetVariablesAsync().ConfigureAwait(false);
                OtterServiceMessenger.RunExecuter("Server Checker");
            }
            public override async Task DeleteAsync()
            {
                // Deleting a missing server is a silent no-op.
                var server = this.Infrastructure.Servers.FirstOrDefault(s => string.Equals(s.Name, this.Name, StringComparison.OrdinalIgnoreCase));
                if (server != null)
                {
                    await this.db.Servers_DeleteServerAsync(server.Id).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Server variables go in the first id slot, after data.Id has been set by create or
            /// update.
            /// </summary>
            private async Task SetVariablesAsync()
            {
                var data = (ServerJsonModel)this.Data!;
                if (data.Variables != null)
                {
                    foreach (var variable in data.Variables)
                    {
                        await this.db.Variables_CreateOrUpdateVariableAsync(
                            variable.Key,
                            variable.Value.TypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(variable.Value.Value),
                            data.Id,
                            null,
                            null,
                            variable.Value.Sensitive,
                            false
                        ).ConfigureAwait(false);
                    }
                }
            }
            /// <summary>
            /// Unlike role dependencies, each name must exist: an unknown name throws 422. Example:
            /// ["Prod", "test"] with Prod=2 and Test=7 gives "2,7". A null list gives null and an
            /// empty list gives "".
            /// </summary>
            private string? GetEnvironmentsCsv()
            {
                var data = (ServerJsonModel)this.Data!;
                if (data.Environments == null)
                    return null;

                var envIds = new List<int>(data.Environments.Length);
                foreach (var name in data.Environments)
                    envIds.Add((this.Infrastructure.Environments.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(422, "Unknown environment: " + name)).Id);
                return string.Join(",", envIds);
            }
            /// <summary>
            /// Same rules as GetEnvironmentsCsv, using the role list; the local named envIds holds
            /// role ids.
            /// </summary>
            private string? GetRolesCsv()
            {
                var data = (ServerJsonModel)this.Data!;
                if (data.Roles == null)
                    return null;

                var envIds = new List<int>(data.Roles.Length);
                foreach (var name in data.Roles)
                    envIds.Add((this.Infrastructure.Roles.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new HttpException(422, "Unknown role: " + name)).Id);

                return string.Join(",", envIds);
            }
        }
    }
}
