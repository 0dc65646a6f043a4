/*
 * Serves a JSON HTTP API for reading, replacing, setting and deleting stored variables: global
 * ones, ones tied to a single server, role or environment, and batches of scoped entries.
 * ProcessRequestInternalAsync checks the API key, then tests the request path against three
 * regexes in turn and hands the method, request body and output stream to one of four processors.
 * Bulk POST/PUT bodies are parsed by GetVariableInfo into VariableInfo records and replace the
 * whole targeted set, while listings go out through WriteVariables in the same name-keyed shape.
 * Multi-step writes run inside a DB.Context transaction that is committed at the end of the
 * request's work.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.SecureResources;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#nullable disable

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api.Variables;

/// <summary>
/// Claims every path under /api/variables/; which operation runs is decided later by the regexes in
/// ProcessRequestInternalAsync.
/// </summary>
[RegexUrl("/api/variables/", ".*")]
internal sealed class VariablesApiHandler : ApiKeySecuredHandler
{
    /// <summary>
    /// Matches /api/variables/global alone (group 1 unmatched, so its Value is empty and a listing
    /// is served) or /api/variables/global/Name (group 1 = "Name").
    /// </summary>
    private static readonly LazyRegex GlobalRegex = new("/api/variables/global(/(?<1>[^/]+))?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only the literal segments "all" or "single" match, case-insensitively, so the later check on
    /// group 1 only ever sees one of these two.
    /// </summary>
    private static readonly LazyRegex ScopedRegex = new("/api/variables/scoped/(?<1>all|single)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Generic entity/name/variable pattern; e.g. /api/variables/server/web01/Foo gives groups
    /// "server", "web01", "Foo", and /api/variables/server/web01/ leaves group 3 empty. It would
    /// also match global and scoped paths, which is why it is tried last.
    /// </summary>
    private static readonly LazyRegex EntityRegex = new("/api/variables/(?<1>[^/]+)/(?<2>[^/]+)(/(?<3>[^/]+)?)?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Handles variables with no server, environment or role. GET lists all of them or returns one
    /// raw value, POST/PUT without a name replaces the whole global set, POST/PUT with a name sets
    /// one value from the raw body, and DELETE removes one by name.
    /// </summary>
    private async Task ProcessGlobalAsync(string httpMethod, Stream input, LoggedResponseStream output, string variableName)
    {
        if (httpMethod == "GET")
        {
            // Passing null for all three scope ids asks for the global scope only.
            var variables = DB.Context.Default.Variables_GetVariablesForScope(null, null, null);
            if (string.IsNullOrEmpty(variableName))
            {
                WriteVariables(variables, output);
            }
            else
            {
                // Name lookup ignores case, so a request for "foo" finds a stored "Foo".
                var variable = variables.FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                if (variable == null)
                    throw new HttpException(404, "Global variable not found.");

                // The stored bytes are written as-is, not JSON-encoded, even though the response
                // content type was set to JSON.
                await output.WriteAsync(variable.Variable_Value, 0, variable.Variable_Value.Length);
            }
        }
        else if (httpMethod == "POST" || httpMethod == "PUT")
        {
            if (string.IsNullOrEmpty(variableName))
            {
                // The case-insensitive comparer makes "A" and "a" count as the same name, so a
                // body with both is rejected as a duplicate below.
                var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                // The final true leaves the request stream open after the reader is disposed; the
                // reader also honours a byte-order mark if present.
                using (var reader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
                using (var jreader = new JsonTextReader(reader))
                {
                    var json = JObject.Load(jreader);
                    foreach (var prop in json.Properties())
                    {
                        var info = GetVariableInfo(prop);
                        if (vars.ContainsKey(info.Name))
                            throw new HttpException(400, $"Variable {info.Name} was specified more than once.");

                        vars.Add(info.Name, info);
                    }
                }

                // Upserts and deletions share one transaction, so the replacement is committed as
                // a whole only after every step has run.
                using (DB.Context db = new())
                {
                    db.BeginTransaction();

                    foreach (var v in vars.Values)
                    {
                        await db.Variables_CreateOrUpdateVariableAsync(
                            v.Name,
                            v.ValueTypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(v.Value ?? string.Empty),
                            null,
                            null,
                            null,
                            v.Sensitive,
                            false,
                            null
                        );
                    }

                    // Anything stored globally but absent from the body is deleted afterwards.
                    // E.g. stored {A, B}, body {"A":"1","C":"2"}: A is updated, C created, B
                    // removed. The ContainsKey test uses the dictionary's case-insensitive
                    // comparer.
                    var existing = (await db.Variables_GetVariablesForScopeAsync(null, null, null))
                        .Where(v => !vars.ContainsKey(v.Variable_Name))
                        .ToList();
                    foreach (var v in existing)
                    {
                        await db.Variables_DeleteVariableAsync(v.Variable_Id);
                    }

                    db.CommitTransaction();
                }
            }
            else
            {
                // The whole raw body, not JSON, becomes the variable's value.
                string value;
                using (var reader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
                {
                    value = reader.ReadToEnd();
                }

                string valueType = variableName;
                // The type code comes from the value's opening characters: "@(x)" gives "V",
                // "%(k=v)" gives "M", anything else, including an empty body, gives "S".
                string variableTypeCode = value.StartsWith("@(") ? "V" : value.StartsWith("%(") ? "M" : "S";
                byte[] variableValue = PrivobexLib.UTF8Encoding.GetBytes(value);
                bool sensitiveIndicator = false;
                bool isVolatile = false;
                // A single-value write through the static DB entry point, without an explicit
                // transaction. It is always stored as non-sensitive and non-volatile.
                DB.Variables_CreateOrUpdateVariable(
                    valueType,
                    variableTypeCode,
                    variableValue,
                    null,
                    null,
                    null,
                    sensitiveIndicator,
                    isVolatile,
                    null
                );
            }
        }
        else if (httpMethod == "DELETE")
        {
            // DELETE needs a name; there is no bulk delete of all global variables here.
            if (string.IsNullOrEmpty(variableName))
                throw new HttpException(400, "Missing variable name.");

            using (DB.Context db = new())
            {
                db.BeginTransaction();

                var variables = await db.Variables_GetVariablesForScopeAsync(null, null, null);
                // Deleting a name that does not exist is not an error; the transaction is still
                // committed and the request succeeds.
                var variable = variables.Where(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (variable != null)
                {
                    await db.Variables_DeleteVariableAsync(variable.Variable_Id);
                }

                db.CommitTransaction();
            }
        }
        else
        {
            throw new HttpException(405, "Method not supported.");
        }
    }
    /// <summary>
    /// Works on the flat list of scoped entries across all servers, environments and roles. GET
    /// writes a JSON array of them, and POST/PUT replaces every scoped entry with those in the
    /// posted array.
    /// </summary>
    private async Task ProcessScopedAllAsync(string httpMethod, Stream input, LoggedResponseStream output)
    {
        if (httpMethod == "GET")
        {
            using DB.Context db = new();

            VariableResolver resolver = new(db);

            // A 16-byte buffer with leaveOpen true; disposing the writers at the end of the using
            // scope flushes the JSON into output but keeps output open.
            using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 16, true);
            using var jsonWriter = new JsonTextWriter(writer);

            jsonWriter.WriteStartArray();

            // Materialised with ToList before the loop, so every row is loaded before any names
            // are resolved.
            var variables = db.Variables_GetVariables().ToList();
            foreach (var variable in variables)
            {
                string serverName = resolver.GetServerName(variable.Server_Id);
                string environmentName = resolver.GetEnvironmentName(variable.Environment_Id);
                string sgName = resolver.GetRoleName(variable.ServerRole_Id);
                string ppgName = null;
                string rgName = null;

                // Only rows for which at least one scope name resolved to non-null are written;
                // rows where all three come back null are left out of the array.
                if (serverName != null || environmentName != null || sgName != null || ppgName != null || rgName != null)
                {
                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("name");
                    jsonWriter.WriteValue(variable.Variable_Name);
                    jsonWriter.WritePropertyName("value");
                    jsonWriter.WriteValue(PrivobexLib.UTF8Encoding.GetString(variable.Variable_Value));
                    jsonWriter.WritePropertyName("sensitive");
                    // Each element has name, value (decoded from UTF-8), sensitive, and the
                    // resolved server, role and environment names, any of which may be null.
                    jsonWriter.WriteValue((bool)variable.Sensitive_Indicator);
                    jsonWriter.WritePropertyName("server");
                    jsonWriter.WriteValue(serverName);
                    jsonWriter.WritePropertyName("role");
                    jsonWriter.WriteValue(sgName);
                    jsonWriter.WritePropertyName("environment");
                    jsonWriter.WriteValue(environmentName);

                    jsonWriter.WriteEndObject();
                }
            }

            jsonWriter.WriteEndArray();
        }
        else if (httpMethod == "POST" || httpMethod == "PUT")
        {
            ScopedVariableJsonModel[] variables;
            using (var inputReader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
            using (var jsonReader = new JsonTextReader(inputReader))
            {
                // Any deserialisation failure, such as malformed JSON or a non-array body, becomes
                // a 400 that carries the parser's message.
                try
                {
                    var serializer = new JsonSerializer();
                    variables = serializer.Deserialize<ScopedVariableJsonModel[]>(jsonReader);
                }
                catch (Exception ex)
                {
                    throw new HttpException(400, "Invalid scoped variable object: " + ex.Message);
                }
            }

            using DB.Context db = new();
            db.BeginTransaction();

            VariableResolver resolver = new(db);
            // Holds every posted entry after resolution; it serves both for duplicate detection
            // and later for deciding which stored rows survive.
            HashSet<ResolvedVariable> inclusedVars = [];

            foreach (var variable in variables)
            {
                var resolved = resolver.ResolveScopedVariable(variable);

                // Add returns false when an equal ResolvedVariable is already present, by the
                // equality that type defines, so the same variable given twice for one scope is a
                // 400 and nothing is committed.
                if (!inclusedVars.Add(resolved))
                    throw new HttpException(400, $"Variable {variable.Name} was specified more than once for the same scope.");

                // Each value is written as soon as it is resolved, but all writes are inside the
                // transaction opened above.
                await resolved.WriteValueAsync(db, variable.Value, variable.Sensitive);
            }

            // IDs are gathered first so deletions start only after the enumeration of
            // Variables_GetVariables has finished.
            List<int> deletedVariableIds = [];
            foreach (var variable in db.Variables_GetVariables())
            {
                // A row with a server, role or environment id counts as scoped; global rows have
                // none of these and are never deleted by this replace.
                int? scopeId = variable.Server_Id ?? variable.ServerRole_Id ?? variable.Environment_Id;
                if (scopeId != null && !inclusedVars.Contains(new ResolvedVariable(variable)))
                {
                    deletedVariableIds.Add(variable.Variable_Id);
                }
            }

            // Deletes every scoped row that the posted array did not mention, so an empty array
            // clears all scoped variables.
            foreach (int deletedId in deletedVariableIds)
            {
                await db.Variables_DeleteVariableAsync(deletedId);
            }

            db.CommitTransaction();
        }
        else
        {
            throw new HttpException(405, "Method not allowed.");
        }
    }
    /// <summary>
    /// Adds or updates (POST/PUT) or deletes (DELETE) one scoped entry described by a JSON object
    /// in the body; GET and other methods get 405.
    /// </summary>
    private async Task ProcessScopedSingleAsync(string httpMethod, Stream input, LoggedResponseStream output)
    {
        if (httpMethod == "POST" || httpMethod == "PUT")
        {
            ScopedVariableJsonModel variable;
            using (var inputReader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
            using (var jsonReader = new JsonTextReader(inputReader))
            {
                var serializer = new JsonSerializer();
                variable = serializer.Deserialize<ScopedVariableJsonModel>(jsonReader);
            }

            using (DB.Context db = new())
            {
                db.BeginTransaction();

                VariableResolver resolver = new(db);

                // Resolution turns the model's scope names into ids; the resulting
                // ResolvedVariable carries both the ids used below and the equality used for
                // matching.
                var resolved = resolver.ResolveScopedVariable(variable);

                await resolved.WriteValueAsync(db, variable.Value, variable.Sensitive);

                db.CommitTransaction();
            }
        }
        else if (httpMethod == "DELETE")
        {
            ScopedVariableJsonModel variable;
            using (var inputReader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
            using (var jsonReader = new JsonTextReader(inputReader))
            {
                var serializer = new JsonSerializer();
                variable = serializer.Deserialize<ScopedVariableJsonModel>(jsonReader);
            }

            using (DB.Context db = new())
            {
                db.BeginTransaction();

                VariableResolver resolver = new(db);

                var resolved = resolver.ResolveScopedVariable(variable);

                // Only rows in the resolved scope are loaded, and the exact row is then picked by
                // ResolvedVariable equality rather than by name alone.
                var existing = await db.Variables_GetVariablesForScopeAsync(resolved.ServerId, resolved.EnvironmentId, resolved.RoleId);
                // If no stored row matches, nothing is deleted and the request still succeeds.
                var dbVar = existing.Where(v => new ResolvedVariable(v).Equals(resolved)).FirstOrDefault();
                if (dbVar != null)
                {
                    await db.Variables_DeleteVariableAsync(dbVar.Variable_Id);
                }

                db.CommitTransaction();
            }
        }
        else
        {
            throw new HttpException(405, "Method not allowed.");
        }
    }
    /// <summary>
    /// Handles /api/variables/{entityType}/{entityName}[/{variableName}] for entity types server,
    /// role and environment. Exactly one of the three scope ids is set from the entity, and the
    /// rest of the method acts on that scope only.
    /// </summary>
    private async Task ProcessEntityAsync(string httpMethod, Stream input, LoggedResponseStream output, string entityType, string entityName, string variableName)
    {
        // Two of these stay null; the non-null one selects the scope in every later database call.
        int? serverId = null;
        int? roleId = null;
        int? environmentId = null;
        using (DB.Context db = new())
        {
            db.BeginTransaction();

            // The entity type is compared without regard to case, so "Server" and "SERVER" both
            // select a server.
            if (string.Equals(entityType, "server", StringComparison.OrdinalIgnoreCase))
            {
                // Servers are looked up by name directly; an unknown name gives 404 before any
                // variable is read or written.
                serverId = db.Servers_GetServerSlim(null, entityName)?.Server_Id;
                if (serverId == null)
                    throw new HttpException(404, "The specified server was not found.");
            }
            else if (string.Equals(entityType, "role", StringComparison.OrdinalIgnoreCase))
            {
                // Roles and environments are found by a case-insensitive scan of the full list;
                // the first name match wins.
                roleId = db.ServerRoles_GetServerRolesSlim().FirstOrDefault(r => string.Equals(r.ServerRole_Name, entityName, StringComparison.OrdinalIgnoreCase))?.ServerRole_Id;
                if (roleId == null)
                    throw new HttpException(404, "The specified role was not found.");
            }
            else if (string.Equals(entityType, "environment", StringComparison.OrdinalIgnoreCase))
            {
                environmentId = db.Environments_GetEnvironments().FirstOrDefault(e => string.Equals(e.Environment_Name, entityName, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
                if (environmentId == null)
                    throw new HttpException(404, "The specified environment was not found.");
            }
            else
            {
                throw new HttpException(400, "Invalid entity type.");
            }

            // With no variable name, the request targets the whole set in this scope: GET lists
            // it, POST/PUT replaces it, and DELETE falls through to 405.
            if (string.IsNullOrEmpty(variableName))
            {
                if (httpMethod == "GET")
                {
                    WriteVariables(db.Variables_GetVariablesForScope(serverId, environmentId, roleId), output);
                }
                else if (httpMethod == "POST" || httpMethod == "PUT")
                {
                    // Same parse-and-replace steps as the global bulk write, but upserts and
                    // deletions are tied to the entity's scope id, so variables in other scopes
                    // are untouched.
                    var vars = new Dictionary<string, VariableInfo>(StringComparer.OrdinalIgnoreCase);
                    using (var reader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
                    using (var jreader = new JsonTextReader(reader))
                    {
                        var json = JObject.Load(jreader);
                        foreach (var prop in json.Properties())
                        {
                            var info = GetVariableInfo(prop);
                            if (vars.ContainsKey(info.Name))
                                throw new HttpException(400, $"Variable {info.Name} was specified more than once.");

                            vars.Add(info.Name, info);
                        }
                    }

                    foreach (var v in vars.Values)
                    {
                        await db.Variables_CreateOrUpdateVariableAsync(
                            v.Name,
                            v.ValueTypeCode,
                            PrivobexLib.UTF8Encoding.GetBytes(v.Value ?? string.Empty),
                            serverId,
                            environmentId,
                            roleId,
                            v.Sensitive,
                            false,
                            null
                        );
                    }

                    // Deletes only variables in this entity's scope whose names are missing from
                    // the body, compared case-insensitively.
                    var existing = (await db.Variables_GetVariablesForScopeAsync(serverId, environmentId, roleId))
                        .Where(v => !vars.ContainsKey(v.Variable_Name))
                        .ToList();
                    foreach (var v in existing)
                    {
                        await db.Variables_DeleteVariableAsync(v.Variable_Id);
                    }
                }
                else
                {
                    throw new HttpException(405, "Method not allowed.");
                }
            }
            else
            {
                // Looked up once before the method switch; null means the scope has no variable
                // with this name, matched without regard to case.
                var variable = db.Variables_GetVariablesForScope(serverId, environmentId, roleId).FirstOrDefault(v => string.Equals(v.Variable_Name, variableName, StringComparison.OrdinalIgnoreCase));
                if (httpMethod == "GET")
                {
                    if (variable == null)
                        throw new HttpException(404, "Variable not found.");

                    // Raw stored bytes, not JSON-encoded, as in the global single-value GET.
                    output.Write(variable.Variable_Value, 0, variable.Variable_Value.Length);
                }
                else if (httpMethod == "POST" || httpMethod == "PUT")
                {
                    // The raw body becomes the value and the type code follows the same prefix
                    // rule as the global single write, e.g. "@(a,b)" gives "V"; the value is
                    // stored non-sensitive and non-volatile.
                    string value;
                    using (var reader = new StreamReader(input, PrivobexLib.UTF8Encoding, true, 1024, true))
                    {
                        value = reader.ReadToEnd();
                    }

                    string valueType = variableName;
                    string variableTypeCode = value.StartsWith("@(") ? "V" : value.StartsWith("%(") ? "M" : "S";
                    byte[] variableValue = PrivobexLib.UTF8Encoding.GetBytes(value);
                    bool sensitiveIndicator = false;
                    bool isVolatile = false;
                    await db.Variables_CreateOrUpdateVariableAsync(
                        valueType,
                        variableTypeCode,
                        variableValue,
                        serverId,
                        environmentId,
                        roleId,
                        sensitiveIndicator,
                        isVolatile,
                        null
                    );
                }
                else if (httpMethod == "DELETE")
                {
                    // Deleting a name that is absent from this scope is silently accepted.
                    if (variable != null)
                    {
                        await db.Variables_DeleteVariableAsync(variable.Variable_Id);
                    }
                }
                else
                {
                    throw new HttpException(405, "Method not allowed.");
                }
            }

            // Reached only if no branch threw, so lookups, writes and deletions in this request
            // are committed together.
            db.CommitTransaction();
        }
    }

    /// <summary>
    /// Entry point after the base handler has produced the API key; it enforces access, then routes
    /// by path. Global and scoped patterns are tried before the generic entity pattern, because
    /// that pattern would also match their paths.
    /// </summary>
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // A request that carries no key text is rejected before the key's permissions are looked
        // at.
        if (string.IsNullOrEmpty(apiKey.KeyText))
            throw new HttpException(403, "An API key is required to manage variables.");

        // A key with text but no resolved data is refused just like a key without the
        // variables-management permission.
        if (apiKey.Key == null || !apiKey.Key.AllowVariablesManagementApi())
            throw new HttpException(403, "The specified API key does not permit access to the Variables API.");

        string httpMethod = context.Request.HttpMethod;
        // Set before dispatch, so every response from these routes carries the JSON content type,
        // including raw single-value bodies.
        context.Response.ContentType = "application/json";

        // AbsolutePath is still percent-encoded, so captured names are unescaped before use, e.g.
        // "my%20var" becomes "my var".
        var match = GlobalRegex.Match(context.Request.Url.AbsolutePath);
        if (match.Success)
        {
            string variableName = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
            await ProcessGlobalAsync(httpMethod, context.Request.InputStream, output, variableName);
            return;
        }

        // Only reached when the path is not a global one; "all" and "single" pick the bulk or
        // single-entry scoped processor.
        match = ScopedRegex.Match(context.Request.Url.AbsolutePath);
        if (match.Success)
        {
            string type = Uri.UnescapeDataString(match.Groups[1].Value ?? string.Empty);
            if (string.Equals(type, "all", StringComparison.OrdinalIgnoreCase))
            {
                await ProcessScopedAllAsync(httpMethod, context.Request.InputStream, output);
            }
            else if (string.Equals(type, "single", StringComparison.OrdinalIgnoreCase))
            {
                await ProcessScopedSingleAsync(httpMethod, context.Request.InputStream, output);
            }
            else
            {
                throw new HttpException(404, "Invalid URL endpoint.");
            }
            return;
        }

        // The entity type in group 1 is not unescaped, unlike the entity and variable names.
        match = EntityRegex.Match(context.Request.Url.AbsolutePath);
        if (match.Success)
        {
            string entityType = match.Groups[1].Value;
            string entityName = Uri.UnescapeDataString(match.Groups[2].Value);
            // An unmatched or empty third group gives an empty name, which ProcessEntityAsync
            // treats as a request for the whole scope.
            string variableName = Uri.UnescapeDataString(match.Groups[3].Value ?? string.Empty);
            await ProcessEntityAsync(httpMethod, context.Request.InputStream, output, entityType, entityName, variableName);
            return;
        }

        // Paths matching none of the three patterns, such as /api/variables/global/, end here.
        throw new HttpException(404, "Invalid URL endpoint.");
    }

    /// <summary>
    /// Passes the logged request details on to the API-key request log, converting the request date
    /// to UTC first.
    /// </summary>
    protected override Task LogRequestAsync(LogRequestInput request) => DB.ApiKeys_LogRequestAsync(request.ApiKey, request.RequestDate.UtcDateTime, request.RequestUrl, request.RequestMethod, request.RequestIpAddress, request.ResponseStatusCode, request.RequestBody, request.ResponseBody);

    /// <summary>
    /// Resolves a key by name from the database; returns false and a null key when no key has that
    /// name.
    /// </summary>
    protected override bool TryGetApiKey(string name, out IApiKeyData key)
    {
        key = DB.ApiKeys_GetApiKeyByName(name);
        return key != null;
    }

    /// <summary>
    /// Shortcut for parsing one property of a bulk JSON body: the property name is the variable
    /// name and its value is the variable definition.
    /// </summary>
    private static VariableInfo GetVariableInfo(JProperty property) => GetVariableInfo(property.Name, property.Value);
    /// <summary>
    /// Accepts a plain string (non-sensitive) or an object {"value": string, "sensitive": bool}.
    /// E.g. "A":"x" gives A=x, not sensitive; "B":{"value":"y","sensitive":true} gives a sensitive
    /// B. Any other shape is a 400.
    /// </summary>
    private static VariableInfo GetVariableInfo(string name, JToken token)
    {
        if (!RuntimeVariableName.IsLegalVariableName(name))
            throw new HttpException(400, $"{name} is not a legal variable name.");

        // The name is validated first, so even a well-formed value under an illegal name is
        // rejected.
        if (token.Type == JTokenType.String)
        {
            return new VariableInfo { Name = name, Value = (string)token };
        }
        else if (token.Type == JTokenType.Object)
        {
            var variable = (JObject)token;
            // Any property besides these two, e.g. {"value":"x","secret":1}, fails the Except
            // check and is rejected.
            string[] knownProperties = ["value", "sensitive"];
            bool hasUnknownProperties = variable.Properties().Select(p => p.Name).Except(knownProperties).Any();
            if (hasUnknownProperties)
                throw new HttpException(400, $"Invalid variable {name}: only \"value\" and \"sensitive\" are legal properties of a variable object.");

            // Newtonsoft's string conversion unwraps the JProperty to its value; a missing "value"
            // property yields null and is rejected below.
            string value = (string)(JToken)variable.Property("value");
            if (value == null)
                throw new HttpException(400, $"Invalid variable {name}: missing \"value\" property.");

            // Omitting "sensitive" leaves Sensitive at its default of false.
            var sensitiveProp = variable.Property("sensitive");
            if (sensitiveProp == null)
                return new VariableInfo { Name = name, Value = value };

            // Only JSON true or false are accepted; "true" as a string or 1 as a number is a 400.
            if (sensitiveProp.Value.Type != JTokenType.Boolean)
                throw new HttpException(400, $"Invalid variable {name}: when \"sensitive\" is included, its value must be either true or false.");

            return new VariableInfo { Name = name, Value = value, Sensitive = (bool)(JToken)sensitiveProp };
        }
        else
        {
            throw new HttpException(400, $"Invalid variable {name}: property value must be either a string or a variable object.");
        }
    }

    /// <summary>
    /// Turns database rows into VariableShim entries, decoding each stored value from UTF-8 bytes
    /// and casting the sensitive flag to bool, and then writes them.
    /// </summary>
    private static void WriteVariables(IEnumerable<Data.Tables.Variables> variables, Stream output)
        => WriteVariables(variables.Select(v => new VariableShim
        {
            Variable_Name = v.Variable_Name,
            Variable_Value = PrivobexLib.UTF8Encoding.GetString(v.Variable_Value),
            Sensitive_Indicator = (bool)v.Sensitive_Indicator
        }), output);
    /// <summary>
    /// Writes one JSON object keyed by variable name, in the same shape GetVariableInfo accepts, so
    /// a listing can be posted back. E.g. {"A":"1","B":{"value":"x","sensitive":true}}.
    /// </summary>
    private static void WriteVariables(IEnumerable<VariableShim> variables, Stream output)
    {
        // leaveOpen is true, so disposing these writers flushes the JSON into output without
        // closing the response stream.
        using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 16, true);
        using var jsonWriter = new JsonTextWriter(writer);
        jsonWriter.WriteStartObject();

        foreach (var v in variables)
        {
            jsonWriter.WritePropertyName(v.Variable_Name);
            // Sensitive variables take the object form so the flag survives a round trip; others
            // are written as bare strings.
            if (v.Sensitive_Indicator)
            {
                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("value");
                jsonWriter.WriteValue(v.Variable_Value);
                jsonWriter.WritePropertyName("sensitive");
                jsonWriter.WriteValue(v.Sensitive_Indicator);
                jsonWriter.WriteEndObject();
            }
            else
            {
                jsonWriter.WriteValue(v.Variable_Value);
            }
        }

        jsonWriter.WriteEndObject();
    }

    /// <summary>
    /// Decoded, output-ready form of a stored variable, with its value as text instead of bytes.
    /// </summary>
    private sealed class VariableShim
    {
        public string Variable_Name { get; set; }
        public string Variable_Value { get; set; }
        public bool Sensitive_Indicator { get; set; }
    }

    /// <summary>
    /// One variable parsed from a bulk request body, before it is written to the database.
    /// </summary>
    private sealed class VariableInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Sensitive { get; set; }
        public string ValueTypeCode => Value switch
        {
            null => "S",
            var s when s.StartsWith("@") => "V",
            var s when s.StartsWith("%") => "M",
            _ => "S"
        };
    }
}
