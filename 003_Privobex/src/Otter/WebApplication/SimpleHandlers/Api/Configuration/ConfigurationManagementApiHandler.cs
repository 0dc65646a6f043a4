/*
 * Serves the configuration-management API under /api/configuration, gated by an API key that must
 * carry the configuration-management permission. The request path is tried against the status,
 * remediate, check and server patterns in that order. The first pattern that matches handles the
 * request and returns, and a path that matches none gets a 404. Status writes JSON for one server,
 * role or environment, or for all of them. Remediate either queues a drift-remediation job and
 * returns its id, or reports a job's state by token. Check triggers a configuration run, and
 * server lists one server's configuration items as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Configuration
{
    [RegexUrl("/api/configuration", "(/.*)?")]
    internal sealed class ConfigurationManagementApiHandler : ApiKeySecuredHandler
    {
        protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // A request with no key text at all gets its own message, separate from a key that
            // lacks the permission.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to view configuration status.");

            // A null Key is handled the same as a key without the permission: both give 403.
            if ((apiKey.Key == null) || !apiKey.Key.AllowConfigurationManagementApi())
                throw new HttpException(403, "The specified API key does not permit access to the Configuration Management API.");

            // This is set before routing, so the plain-text bodies written later (job id, job
            // state) are also labelled application/json.
            context.Response.ContentType = "application/json";

            var match = StatusRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // The entity type is the first query-string name other than "key". For example,
                // ?key=abc&role=web gives entityType "role" and entityName "web". If there is no
                // other name, entityType stays null and every entity is listed.
                var entityType = context.Request.QueryString.AllKeys.FirstOrDefault(k => !string.Equals(k, "key", StringComparison.OrdinalIgnoreCase));
                if (entityType != null)
                {
                    if (!new[] { "server", "role", "environment" }.Contains(entityType, StringComparer.OrdinalIgnoreCase))
                        throw new HttpException(400, "Entity type '" + entityType + "' is invalid, expected server, role, or environment.");
                }

                var entityName = entityType != null ? context.Request.QueryString[entityType] : null;

                // leaveOpen keeps the response stream open when the writer is disposed, so the
                // stream stays owned by the caller.
                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, leaveOpen: true))
                using (var jsonWriter = new JsonTextWriter(writer))
                using (var db = new DB.Context())
                {
                    var serializer = new JsonSerializer();
                    if (string.Equals(entityType, "server", StringComparison.OrdinalIgnoreCase))
                    {
                        // The lookup passes null as its first argument and the name second. No
                        // matching row leaves Servers_Extended empty, which gives a 404.
                        var server = (await db.Servers_GetServerAsync(null, entityName)).Servers_Extended.FirstOrDefault();
                        if (server == null)
                            throw new HttpException(404, "Server " + entityName + " not found.");

                        serializer.Serialize(jsonWriter, new ConfigurationStatusJsonModel(server));
                    }
                    else if (string.Equals(entityType, "role", StringComparison.OrdinalIgnoreCase))
                    {
                        // All roles are loaded and then matched by name in memory, ignoring case.
                        // Environments below use the same approach.
                        var role = db.ServerRoles_GetServerRoles().FirstOrDefault(r => string.Equals(r.ServerRole_Name, entityName, StringComparison.OrdinalIgnoreCase));
                        if (role == null)
                            throw new HttpException(404, "Server role " + entityName + " not found.");

                        serializer.Serialize(jsonWriter, new ConfigurationStatusJsonModel(role));
                    }
                    else if (string.Equals(entityType, "environment", StringComparison.OrdinalIgnoreCase))
                    {
                        var env = db.Environments_GetEnvironments().FirstOrDefault(e => string.Equals(e.Environment_Name, entityName, StringComparison.OrdinalIgnoreCase));
                        if (env == null)
                            throw new HttpException(404, "Environment " + entityName + " not found.");

                        serializer.Serialize(jsonWriter, new ConfigurationStatusJsonModel(env));
                    }
                    else
                    {
                        // This branch is reached only when entityType is null, because any other
                        // value was rejected earlier. Servers come first, then roles, then
                        // environments, each serialized one at a time into a single JSON array.
                        var status = db.Servers_GetServers().Select(s => new ConfigurationStatusJsonModel(s))
                            .Concat(db.ServerRoles_GetServerRoles().Select(r => new ConfigurationStatusJsonModel(r)))
                            .Concat(db.Environments_GetEnvironments().Select(e => new ConfigurationStatusJsonModel(e)));

                        jsonWriter.WriteStartArray();
                        foreach (var item in status)
                            serializer.Serialize(jsonWriter, item);

                        jsonWriter.WriteEndArray();
                    }

                    jsonWriter.Flush();
                }

                return;
            }

            match = RemediateRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Group 2 holds the optional second path segment. For
                // /api/configuration/remediate/server/web01 it is "web01" and a job is queued. For
                // /api/configuration/remediate/status it is empty, and the request is treated as a
                // job-state query.
                if (!string.IsNullOrEmpty(match.Groups[2].Value))
                {
                    // Simulation is true only when simulate equals "true", ignoring case. Any
                    // other value, or no value, gives a real run.
                    var jobConfig = new JobConfiguration()
                    {
                        Async = true,
                        JobType = JobType.RemediateDrift,
                        Simulation = string.Equals(context.Request.QueryString["simulate"], "true", StringComparison.OrdinalIgnoreCase)
                    };

                    // Both path segments are URL-unescaped, so a name written as web%2001 is
                    // looked up as "web 01".
                    string entityType = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
                    string entityName = Uri.UnescapeDataString(match.Groups[2].Value);

                    Servers_Slim targetServer = null;
                    ServerRoles_Extended targetRole = null;
                    if (string.Equals(entityType, "server", StringComparison.OrdinalIgnoreCase))
                    {
                        targetServer = Servers_GetServerSlim(null, entityName);
                        if (targetServer == null)
                            throw new HttpException(404, "Server '" + entityName + "' was not found.");

                        jobConfig.ServerNames.Add(targetServer.Server_Name);
                        jobConfig.ServerTargeting = JobServerTargeting.TargetSpecificServer;
                    }
                    else if (string.Equals(entityType, "role", StringComparison.OrdinalIgnoreCase))
                    {
                        targetRole = ServerRoles_GetServerRole(null, entityName);
                        if (targetRole == null)
                            throw new HttpException(404, "Server role '" + entityName + "' was not found.");

                        jobConfig.ServerRoleNames.Add(targetRole.ServerRole_Name);
                        jobConfig.ServerTargeting = JobServerTargeting.TargetServersInRole;
                    }
                    else
                    {
                        // Any other entity type, including environment, is rejected here before a
                        // job is created.
                        throw new HttpException(400, "Entity type '" + (entityType ?? "(null)") + "' is invalid, expected server or role.");
                    }

                    // The job name comes from ?job or defaults to "Remediate drift on {name}". The
                    // job configuration is stored as persisted-object XML. The optional ?start
                    // date is converted to UTC before it is passed in.
                    int? jobId = Jobs_CreateNonRecurringJob(
                        AH.CoalesceString(context.Request.QueryString["job"], $"Remediate drift on {entityName}"),
                        Persistence.SerializeToPersistedObjectXml(jobConfig),
                        null,
                        AH.ParseDate(context.Request.QueryString["start"])?.ToUniversalTime(),
                        "API"
                    );

                    // Exactly one of targetServer and targetRole is set at this point, because the
                    // other branch threw. The new job is recorded as the latest execution on that
                    // server or role.
                    if (targetServer != null)
                        Executions_SetLatestOnServers(targetServer.Server_Id.ToString(), jobId, jobId);
                    else
                        Executions_SetLatestOnServerRole(targetRole.ServerRole_Id, jobId);

                    // Wakes the execution dispatcher so the queued job can be picked up.
                    OtterServiceMessenger.RunExecuter("Execution Dispatcher");

                    // The body is only the job id as text. A null jobId writes an empty string,
                    // because a nullable int with no value prints as "".
                    using (var writer = new StreamWriter(output, encoding: PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true))
                        await writer.WriteAsync(jobId.ToString());
                }
                else
                {
                    // With no second segment, the only accepted first segment is "status".
                    if (!string.Equals(match.Groups[1].Value, "status", StringComparison.OrdinalIgnoreCase))
                        throw new HttpException(400, "Invalid remediation URL. Expected entity-type of server, role, or status.");

                    var tokenString = context.Request.QueryString["token"];
                    // A missing or non-numeric token makes this null, which gives a 400.
                    var token = AH.ParseInt(tokenString);
                    if (token == null)
                        throw new HttpException(400, "A token argument is required.");

                    var execution = Executions_GetExecution(token);
                    if (execution == null)
                        throw new HttpException(400, "Invalid job token.");

                    // The body is the name of the execution's state code in lower case, as plain
                    // text.
                    var status = JobStateCode.GetName(execution.JobState_Code).ToLowerInvariant();

                    using (var writer = new StreamWriter(output, encoding: PrivobexLib.UTF8Encoding, bufferSize: 16, leaveOpen: true))
                        await writer.WriteAsync(status);
                }

                return;
            }

            match = CheckRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // Both filters are optional. When a filter is not given its id stays null and is
                // passed on as null.
                int? targetServerId = null;
                int? targetRoleId = null;

                string serverName = context.Request.QueryString["server"];
                string serverRoleName = context.Request.QueryString["role"];

                // An unknown server or role name gets a 400 here, not the 404 used by the other
                // routes.
                if (serverName != null)
                {
                    targetServerId = Servers_GetServer(null, serverName).Servers_Extended.FirstOrDefault()?.Server_Id;
                    if (!targetServerId.HasValue)
                        throw new HttpException(400, "Server '" + serverName + "' not found.");
                }
                if (serverRoleName != null)
                {
                    targetRoleId = Context.Default.ServerRoles_GetServerRolesSlim().FirstOrDefault(r => string.Equals(r.ServerRole_Name, serverRoleName, StringComparison.OrdinalIgnoreCase))?.ServerRole_Id;
                    if (!targetRoleId.HasValue)
                        throw new HttpException(400, "Server role '" + serverRoleName + "' not found.");
                }

                // Nothing is awaited or written after this call, so the response body is empty.
                OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(targetServerId, targetRoleId);
                return;
            }

            match = ServerRegex.Match(context.Request.Url.AbsolutePath);
            if (match.Success)
            {
                // The single path segment is unescaped and used as the server name.
                string serverName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);

                var serverData = await Servers_GetServerAsync(null, serverName);
                var server = serverData.Servers_Extended.FirstOrDefault();
                if (server == null)
                    throw new HttpException(404, "Server '" + (serverName ?? "(null)") + "' not found.");

                // Each configuration row of the server becomes one JSON object in the array. A
                // server with no configurations produces [].
                var configurations = serverData.ServerConfigurations_Extended.Select(c => new ConfigurationItemJsonModel(c));

                using (var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 4096, true))
                using (var jsonWriter = new JsonTextWriter(writer))
                {
                    var serializer = new JsonSerializer();
                    jsonWriter.WriteStartArray();

                    foreach (var config in configurations)
                        serializer.Serialize(jsonWriter, config);

                    jsonWriter.WriteEndArray();
                }

                return;
            }

            throw new HttpException(404, "Invalid Configuration Management API URL.");
        }
        /// <summary>
        /// Copies every field of the logged request into the API-key request log, passing the
        /// request date as a UTC DateTime.
        /// </summary>
        protected override Task LogRequestAsync(LogRequestInput request)
        {
            return ApiKeys_LogRequestAsync(
                ApiKey_Text: request.ApiKey,
                Request_Date: request.RequestDate.UtcDateTime,
                Request_Url: request.RequestUrl,
                Request_Method: request.RequestMethod,
                Request_Ip_Address: request.RequestIpAddress,
                Response_StatusCode: request.ResponseStatusCode,
                Request_Body: request.RequestBody,
                Response_Body: request.ResponseBody
            );
        }
        /// <summary>
        /// Looks up a stored key by name and returns false when none exists under that name.
        /// </summary>
        protected override bool TryGetApiKey(string name, out IApiKeyData key)
        {
            key = ApiKeys_GetApiKeyByName(name);
            return key != null;
        }

        /// <summary>
        /// Each pattern is anchored only at the end ($), so a path is matched by its trailing
        /// /api/configuration/... part. ExplicitCapture limits capturing to the explicitly numbered
        /// groups.
        /// </summary>
        private static readonly LazyRegex StatusRegex = new LazyRegex(@"/api/configuration/status/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the first segment after remediate/, and group 2 is an optional second
        /// segment. An optional trailing slash is allowed after each.
        /// </summary>
        private static readonly LazyRegex RemediateRegex = new LazyRegex(@"/api/configuration/remediate/(?<1>[^/]+)/?(?<2>[^/]+)?/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        private static readonly LazyRegex CheckRegex = new LazyRegex(@"/api/configuration/check/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches exactly one non-empty segment after server/, which becomes the server name.
        /// </summary>
        private static readonly LazyRegex ServerRegex = new LazyRegex(@"/api/configuration/server/(?<1>[^/]+)/?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
    }
}
