/*
 * Reads an infrastructure description from a JSON byte array and reconciles the database's roles,
 * environments and servers against it, along with their variables when requested, inside one
 * transaction. ExecuteAsync parses and validates the input and loads the stored state into a
 * second model. It then runs the role, environment and server passes in that order, each followed
 * by a deletion pass when Mirror is set. The order matters because the server pass turns role and
 * environment names into the ids that earlier passes wrote onto the imported models. DryRun makes
 * every pass log its changes without calling the write procedures, and the commit is skipped.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Execution;
using Privobex.Otter.GeneralExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.GeneralExecutions;

public sealed class ImportInfrastructureExecution : GeneralExecution
{
    /// <summary>
    /// Snapshot of the database loaded in ExecuteAsync; the environment pass replaces its
    /// Environments with the merged map, which includes environments created during the import.
    /// </summary>
    private AllInfrastructureJsonModel? current;
    /// <summary>
    /// Model parsed from InfrastructureJson; each pass writes the resolved database id back onto
    /// its role, environment and server entries.
    /// </summary>
    private AllInfrastructureJsonModel? imported;
    /// <summary>
    /// Holds the same objects as imported.Roles, so ids set on imported roles in ImportRolesAsync
    /// are the ones ImportServersAsync reads here.
    /// </summary>
    private Dictionary<string, RoleJsonModel> importedRoleMap;
    private Dictionary<string, EnvironmentJsonModel> importedEnvironmentMap;

    /// <summary>
    /// Raw JSON input, read through a MemoryStream opened as not writable.
    /// </summary>
    [Persistent]
    public byte[]? InfrastructureJson { get; set; }

    /// <summary>
    /// When true, items stored in the database but absent from the import are deleted after the
    /// matching import pass.
    /// </summary>
    [Persistent]
    public bool Mirror { get; set; }

    /// <summary>
    /// When true, changes are only logged and the transaction is never committed.
    /// </summary>
    [Persistent]
    public bool DryRun { get; set; }

    [Persistent]
    public bool IncludeVariables { get; set; }

    /// <summary>
    /// Adds a debug line for each role, environment, server or variable found unchanged.
    /// </summary>
    [Persistent]
    public bool Verbose { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        context.Log.LogDebug("Starting infrastructure import...");

        if (this.Mirror)
        {
            context.Log.LogInformation("Mirroring enabled; infrastructure will be deleted if it is not defined in imported configuration.");
        }

        if (this.IncludeVariables)
        {
            context.Log.LogDebug("Variables will be imported.");
        }
        else
        {
            context.Log.LogDebug("Variables will be skipped.");
        }

        if (this.DryRun)
        {
            context.Log.LogWarning("Dry run mode is enabled; infrastruture changes will not be saved.");
        }

        // Parsing and validation happen before any database context is created, so bad input stops
        // the run before any database call.
        this.imported = AllInfrastructureJsonModel.Import(new MemoryStream(this.InfrastructureJson, false));
        try
        {
            // Only InvalidOperationException is caught here, logged and turned into an early
            // return; other exceptions from validation propagate.
            this.imported.ValidateForImport();
        }
        catch (InvalidOperationException ex)
        {
            context.Log.LogError("Imported configuration failed validation: " + ex.Message);
            return;
        }

        // ToDictionary throws ArgumentException if two imported roles or environments have names
        // that differ only in case.
        this.importedRoleMap = this.imported.Roles.ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);
        this.importedEnvironmentMap = this.imported.Environments.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);

        using var db = new Context();
        // Every pass shares this transaction; an exception in any pass leaves ExecuteAsync before
        // the commit below.
        db.BeginTransaction();

        var rawInfrastructure = await db.Infrastructure_GetInfrastructureAsync().ConfigureAwait(false);
        this.current = new AllInfrastructureJsonModel(rawInfrastructure);

        // Roles go first so their ids exist when servers are written.
        using (var scope = context.Log.CreateChildScope("Import Roles"))
        {
            await this.ImportRolesAsync(db, scope).ConfigureAwait(false);
        }

        // Deletion runs after the import pass and checks only the snapshot, so names created by
        // the import are never deleted.
        if (this.Mirror)
        {
            using var scope = context.Log.CreateChildScope("Delete Roles");
            await this.DeleteRolesAsync(db, scope).ConfigureAwait(false);
        }

        using (var scope = context.Log.CreateChildScope("Import Environments"))
        {
            await this.ImportEnvironmentsAsync(db, scope).ConfigureAwait(false);
        }

        if (this.Mirror)
        {
            using var scope = context.Log.CreateChildScope("Delete Environments");
            await this.DeleteEnvironmentsAsync(db, scope).ConfigureAwait(false);
        }

        // Servers come last because their role and environment lists are resolved through ids set
        // by the two earlier passes.
        using (var scope = context.Log.CreateChildScope("Import Servers"))
        {
            await this.ImportServersAsync(db, scope).ConfigureAwait(false);
        }

        if (this.Mirror)
        {
            using var scope = context.Log.CreateChildScope("Delete Servers");
            await this.DeleteServersAsync(db, scope).ConfigureAwait(false);
        }

        if (!this.DryRun)
        {
            context.Log.LogDebug("Committing transaction...");
            db.CommitTransaction();
        }

        context.Log.LogInformation("Import complete.");
    }
    private async Task ImportRolesAsync(Context db, ScopedExecutionLog log)
    {
        // Keys are case-insensitive, so an imported "Web" matches a stored "web".
        var currentMap = this.current.Roles.ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);

        // The first loop adds an entry for every imported role not yet stored, creating it when
        // writes are allowed; in dry run the entry gets the placeholder id -1.
        foreach (var importedRole in this.imported.Roles)
        {
            if (currentMap.ContainsKey(importedRole.Name))
                continue;

            int id = -1;
            if (!this.DryRun)
            {
                id = (await db.ServerRoles_CreateOrUpdateServerRoleAsync(importedRole.Name, null, null, null, null, null, null).ConfigureAwait(false)).Value;
            }

            currentMap[importedRole.Name] = new RoleJsonModel { Id = id, Name = importedRole.Name };
        }

        // The second loop compares each imported role with its entry and writes it only when they
        // differ.
        foreach (var importedRole in this.imported.Roles)
        {
            using (var roleScope = log.CreateChildScope("Import " + importedRole.Name))
            {
                var currentRole = currentMap.GetValueOrDefault(importedRole.Name);
                // A role added by the first loop carries only Id and Name, so the comparison is
                // against that bare entry.
                if (!RoleJsonModel.Equals(currentRole, importedRole))
                {
                    if (currentRole == null)
                    {
                        roleScope.LogInformation("Creating role " + importedRole.Name + "...");
                    }
                    else
                    {
                        roleScope.LogInformation($"Updating role {importedRole.Name} (id={currentRole.Id})...");
                    }

                    if (!this.DryRun)
                    {
                        // The returned id is stored on the imported role, which importedRoleMap
                        // shares; a null result throws.
                        importedRole.Id = await db.ServerRoles_CreateOrUpdateServerRoleAsync(importedRole.Name, null, null, null, null, null, currentRole?.Id).ConfigureAwait(false) ?? throw new InvalidOperationException();
                    }
                }
                else
                {
                    if (this.Verbose) roleScope.LogDebug($"Role {currentRole.Name} (id={currentRole.Id}) has not changed.");

                    // Unchanged roles still need the stored id copied over, since servers and
                    // variables read it from the imported model.
                    importedRole.Id = currentRole.Id;
                }

                if (this.IncludeVariables)
                {
                    // The role id fills the argument slot that the environment and server variants
                    // leave null; values are written as UTF-8 bytes.
                    await this.ImportVariablesAsync(db, currentRole, importedRole, (id, name, value) => db.Variables_CreateOrUpdateVariableAsync(name, value.TypeCode, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(value.Value), null, null, importedRole.Id, (YNIndicator)value.Sensitive, (YNIndicator)false, null), roleScope).ConfigureAwait(false);
                    // Finds the id of the first stored variable for this role whose name matches
                    // case-insensitively.
                    await this.DeleteVariablesAsync(db, currentRole, importedRole, async name => (await db.Variables_GetVariablesForScopeAsync(null, null, importedRole.Id)).Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Variable_Id).FirstOrDefault(), roleScope).ConfigureAwait(false);
                }
            }
        }
    }
    private async Task DeleteRolesAsync(Context db, ScopedExecutionLog log)
    {
        // Deletes snapshot roles whose names are not in the import.
        var importedLookup = this.imported.Roles.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var currentRole in this.current.Roles)
        {
            if (!importedLookup.Contains(currentRole.Name))
            {
                log.LogInformation("Deleting role " + currentRole.Name + "...");
                if (!this.DryRun)
                {
                    await db.ServerRoles_DeleteServerRoleAsync(currentRole.Id).ConfigureAwait(false);
                }
            }
        }
    }
    private async Task ImportEnvironmentsAsync(Context db, ScopedExecutionLog log)
    {
        // Seeded from the snapshot; newly created environments are added so parent names can be
        // resolved below.
        var currentMap = this.current.Environments.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        // Holds the log scope opened for each environment created in the first loop, so its later
        // messages stay in the same scope.
        var scopes = new Dictionary<string, ScopedExecutionLog>(StringComparer.OrdinalIgnoreCase);

        // All missing environments are created before any parent is set, so a child listed before
        // its parent, such as "Test" before "Base", can still resolve it.
        foreach (var importedEnv in this.imported.Environments)
        {
            if (currentMap.ContainsKey(importedEnv.Name))
                continue;

            var envScope = log.CreateChildScope("Import " + importedEnv.Name);
            scopes.Add(importedEnv.Name, envScope);
            envScope.LogInformation("Creating environment " + importedEnv.Name + "...");
            if (!this.DryRun)
            {
                var newId = await db.Environments_CreateOrUpdateEnvironmentAsync(importedEnv.Name, null, null, null).ConfigureAwait(false) ?? throw new InvalidOperationException();
                currentMap[importedEnv.Name] = new EnvironmentJsonModel { Id = newId, Name = importedEnv.Name };
            }
            else
            {
                currentMap[importedEnv.Name] = new EnvironmentJsonModel { Id = -1, Name = importedEnv.Name };
            }
        }
        foreach (var importedEnv in this.imported.Environments)
        {
            // Reuses the creation scope when one exists, otherwise opens a new one; both are
            // disposed here.
            using (var envScope = scopes.GetValueOrDefault(importedEnv.Name) ?? log.CreateChildScope("Import " + importedEnv.Name))
            {
                var currentEnv = currentMap.GetValueOrDefault(importedEnv.Name);
                if (!EnvironmentJsonModel.Equals(currentEnv, importedEnv))
                {
                    envScope.LogInformation($"Updating environment {importedEnv.Name} (id={currentEnv.Id})...");
                    EnvironmentJsonModel? parent = null;
                    // A parent name must match an imported or stored environment, otherwise the
                    // import stops with an exception and nothing is committed.
                    if (!string.IsNullOrEmpty(importedEnv.ParentEnvironmentName))
                    {
                        parent = currentMap.GetValueOrDefault(importedEnv.ParentEnvironmentName);
                        if (parent == null)
                        {
                            throw new InvalidOperationException("Could not resolve parent environment name " + importedEnv.ParentEnvironmentName);
                        }
                    }

                    if (!this.DryRun)
                    {
                        // The parent id comes from the merged map, so it is the newly created id
                        // when the parent was added in the first loop.
                        importedEnv.Id = await db.Environments_CreateOrUpdateEnvironmentAsync(importedEnv.Name, null, parent?.Id, AH.NullIf(currentEnv.Id, 0)).ConfigureAwait(false) ?? throw new InvalidOperationException();
                    }
                }
                else
                {
                    if (this.Verbose) envScope.LogDebug($"Environment {currentEnv.Name} (id={currentEnv.Id}) has not changed.");

                    // Unchanged environments copy the stored id so servers and variables can
                    // reference them.
                    importedEnv.Id = currentEnv.Id;
                }

                if (this.IncludeVariables)
                {
                    // The environment id goes in the slot the role and server variants leave null.
                    await this.ImportVariablesAsync(db, currentEnv, importedEnv, (id, name, value) => db.Variables_CreateOrUpdateVariableAsync(name, value.TypeCode, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(value.Value), null, importedEnv.Id, null, (YNIndicator)value.Sensitive, (YNIndicator)false, null), envScope).ConfigureAwait(false);
                    await this.DeleteVariablesAsync(db, currentEnv, importedEnv, async name => (await db.Variables_GetVariablesForScopeAsync(null, importedEnv.Id, null)).Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Variable_Id).FirstOrDefault(), envScope).ConfigureAwait(false);
                }
            }
        }
        // Replaces the snapshot's environments with the merged map, adding created ones while
        // keeping every stored environment.
        this.current.Environments = currentMap.Values.ToArray();
    }
    private async Task DeleteEnvironmentsAsync(Context db, ScopedExecutionLog log)
    {
        // Created environments appear in the refreshed snapshot, but their names are in the
        // import, so only environments absent from the import are deleted.
        var importedLookup = this.imported.Environments.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var currentEnv in this.current.Environments)
        {
            if (!importedLookup.Contains(currentEnv.Name))
            {
                log.LogInformation("Deleting environment " + currentEnv.Name + "...");
                if (!this.DryRun)
                {
                    await db.Environments_DeleteEnvironmentAsync(currentEnv.Id).ConfigureAwait(false);
                }
            }
        }
    }
    private async Task ImportServersAsync(Context db, ScopedExecutionLog log)
    {
        // Servers need no pre-create loop because servers are not resolved against each other,
        // only against roles and environments.
        var currentLookup = this.current.Servers.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var importedServer in this.imported.Servers)
        {
            using (var serverScope = log.CreateChildScope("Import " + importedServer.Name))
            {
                var currentServer = currentLookup.GetValueOrDefault(importedServer.Name);
                if (!ServerJsonModel.Equals(currentServer, importedServer))
                {
                    if (currentServer == null)
                    {
                        serverScope.LogInformation("Creating server " + importedServer.Name + "...");
                    }
                    else
                    {
                        serverScope.LogInformation($"Updating server {importedServer.Name} (id={currentServer.Id})...");
                    }

                    if (!this.DryRun)
                    {
                        // Role and environment names become comma-separated id lists through the
                        // shared maps; for example roles web and db with ids 4 and 7 give "4,7". A
                        // name missing from the maps throws KeyNotFoundException.
                        importedServer.Id = await db.Servers_CreateOrUpdateServerAsync(
                            importedServer.Name,
                            ServerJsonModel.GetDriftCode(importedServer.Drift),
                            string.Join(",", importedServer.Roles.Select(r => this.importedRoleMap[r].Id)),
                            string.Join(",", importedServer.Environments.Select(e => this.importedEnvironmentMap[e].Id)),
                            importedServer.GetAgentXml(),
                            (YNIndicator?)importedServer.Active,
                            null,
                            currentServer?.Id).ConfigureAwait(false) ?? throw new System.InvalidOperationException();
                    }
                }
                else
                {
                    if (this.Verbose) serverScope.LogDebug($"Server {currentServer.Name} (id={currentServer.Id}) has not changed.");

                    // Copies the stored id so the variable lambdas below address the right server.
                    importedServer.Id = currentServer.Id;
                }

                if (this.IncludeVariables)
                {
                    // The server id goes in the first scope slot, the one the role and environment
                    // variants leave null.
                    await this.ImportVariablesAsync(db, currentServer, importedServer, (id, name, value) => db.Variables_CreateOrUpdateVariableAsync(name, value.TypeCode, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(value.Value), importedServer.Id, null, null, (YNIndicator)value.Sensitive, (YNIndicator)false, null), serverScope).ConfigureAwait(false);
                    // Finds the id of the first stored variable for this server whose name matches
                    // case-insensitively.
                    await this.DeleteVariablesAsync(db, currentServer, importedServer, async name => (await db.Variables_GetVariablesForScopeAsync(importedServer.Id, null, null)).Where(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase)).Select(v => v.Variable_Id).FirstOrDefault(), serverScope).ConfigureAwait(false);
                }
            }
        }
    }
    private async Task DeleteServersAsync(Context db, ScopedExecutionLog log)
    {
        // Deletes snapshot servers whose names are not in the import.
        var importedLookup = this.imported.Servers.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var currentServer in this.current.Servers)
        {
            if (!importedLookup.Contains(currentServer.Name))
            {
                log.LogInformation("Deleting server " + currentServer.Name + "...");
                if (!this.DryRun)
                {
                    await db.Servers_DeleteServerAsync(currentServer.Id).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Writes each imported variable whose key is missing from the current item or whose value
    /// differs. current is null when the item did not exist before, so every variable counts as
    /// new. The scope is fixed by saveVariableAsync, which receives imported.Id as its first
    /// argument.
    /// </summary>
    private async Task ImportVariablesAsync(
        Context db,
        InfrastructureModelBase? current,
        InfrastructureModelBase imported,
        Func<int, string, VariableValueJsonModel, Task> saveVariableAsync,
        ScopedExecutionLog log)
    {
        var currentVars = current?.Variables ?? [];
        foreach (var importedVar in imported.Variables)
        {
            // With current {A=1} and imported {A=2, B=3}, A logs an update from 1 to 2 and B logs
            // a creation; an equal value only logs under Verbose.
            if (!currentVars.TryGetValue(importedVar.Key, out var currentValue) || !currentValue.Equals(importedVar.Value))
            {
                // currentValue is null here exactly when TryGetValue found no entry for the key.
                if (currentValue == null)
                {
                    log.LogInformation($"Creating variable {importedVar.Key}={FormatValueForLog(importedVar.Value)}...");
                }
                else
                {
                    log.LogInformation($"Updating variable {importedVar.Key} ({FormatValueForLog(currentValue)} -> {FormatValueForLog(importedVar.Value)})...");
                }

                if (!this.DryRun)
                {
                    await saveVariableAsync(imported.Id, importedVar.Key, importedVar.Value).ConfigureAwait(false);
                }
            }
            else
            {
                if (this.Verbose) log.LogDebug("Variable " + importedVar.Key + " has not changed.");
            }
        }
    }

    /// <summary>
    /// Sensitive values are replaced by "(sensitive)" in every log line that shows a value.
    /// </summary>
    private static string FormatValueForLog(VariableValueJsonModel value) => value.Sensitive ? "(sensitive)" : value.Value;

    /// <summary>
    /// Removes variables present on the current item but absent from the imported one. Each id is
    /// fetched by name through getVariableIdAsync before deleting; a null id is logged and skipped.
    /// </summary>
    private async Task DeleteVariablesAsync(
        Context db,
        InfrastructureModelBase? current,
        InfrastructureModelBase imported,
        Func<string, Task<int?>> getVariableIdAsync,
        ScopedExecutionLog log)
    {
        var currentVars = current?.Variables ?? [];
        // Despite its name, importedVar walks the current item's variables, which is empty when
        // current is null.
        foreach (var importedVar in currentVars)
        {
            // Only keys missing from the import are deleted; changed values were already handled
            // by ImportVariablesAsync.
            if (!imported.Variables.ContainsKey(importedVar.Key))
            {
                log.LogDebug("Deleting variable " + importedVar.Key + "...");
                if (!this.DryRun)
                {
                    var id = await getVariableIdAsync(importedVar.Key);
                    if (id != null)
                    {
                        await db.Variables_DeleteVariableAsync(id);
                    }
                    else
                    {
                        log.LogDebug("Variable " + importedVar.Key + " was not found.");
                    }
                }
            }
        }
    }
}
