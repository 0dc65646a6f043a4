/*
 * Imports role definitions from a JSON document into the security tables. Each role is created or
 * updated with its set of tasks, and its principal privileges are added. The stored bytes are
 * deserialized and validated first; if validation fails, the error is logged and the method
 * returns before any database work. All writes run in one transaction, which is rolled back when
 * DryRun is set and committed otherwise. With Mirror set, privileges that the JSON omits are
 * removed from each imported role, and stored roles absent from the JSON are deleted.
 */
using Privobex.Diagnostics;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Execution;
using Privobex.Otter.GeneralExecutions;
using Privobex.Otter.Security;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Executions.Security;

public sealed class ImportPrivilegesExecution : GeneralExecution
{
    /// <summary>
    /// Raw UTF-8 JSON of the privileges model; a null value makes the MemoryStream constructor in
    /// ExecuteAsync throw.
    /// </summary>
    [Persistent]
    public byte[]? PrivilegesJson { get; set; }

    [Persistent]
    public bool Mirror { get; set; }

    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        using var stream = new MemoryStream(this.PrivilegesJson!, false);
        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        using var jsonReader = new JsonTextReader(reader);
        var model = new JsonSerializer().Deserialize<AllPrivilegesJsonModel>(jsonReader)!;

        try
        {
            model.ValidateForImport();
        }
        catch (InvalidOperationException ex)
        {
            context.Log.LogError("Imported configuration failed validation: " + ex.Message);
            return;
        }

        using var db = new Context();
        db.BeginTransaction();

        if (this.DryRun)
            context.Log.LogWarning("Dry run mode is enabled; Task and permission changes will not be saved.");

        if (this.Mirror)
            context.Log.LogInformation("Mirror enabled; missing tasks and permissions will be removed.");

        // These three snapshots are taken before any change, so roles and privileges created
        // during this run never appear in the mirror deletion lists below.
        var otRoleTasks = await db.Security_GetRoleTasksAsync();
        var otTasks = await db.Security_GetTasksAsync();
        var otPrivileges = await db.Security_GetPrivilegesAsync(null);

        // Role names repeat once per role-task row, so they are collapsed into a case-insensitive
        // set; "admins" in the JSON therefore matches a stored "Admins".
        var existingRoles = otRoleTasks.Select(r => r.Role_Name).Distinct().ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        foreach (var role in model.Tasks)
        {
            // Stays null for a role not yet stored, which asks Security_CreateOrUpdateRoleAsync to
            // create it; the returned id is then used for this role's privileges and mirror
            // deletions.
            int? roleId = null;

            if (existingRoles.Contains(role.Name))
            {
                roleId = otRoleTasks.Where(p => p.Role_Name.Equals(role.Name, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault()?.Role_Id;
                context.Log.LogInformation("Updating task " + role.Name);
            }
            else
            {
                context.Log.LogInformation("Creating tasks " + role.Name);
            }

            var selectedTasks = role.Attributes.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            // Task names in the role's attributes are matched case-insensitively and turned into a
            // comma-separated id list, and names with no stored task are dropped; for example,
            // attributes ["view", "Deploy"] against tasks View=2 and Deploy=5 give "2,5".
            var taskIds = string.Join(",", otTasks.Where(t => selectedTasks.Contains(t.Task_Name)).Select(t => t.Task_Id));
            roleId = await db.Security_CreateOrUpdateRoleAsync(roleId, role.Name, role.Description, taskIds);

            using (var scope = context.Log.CreateChildScope(role.Name + " Permissions"))
            {
                // add/update permissions
                foreach (var privilege in role.Permissions)
                {
                    int? environmentId = null;
                    if (!string.IsNullOrWhiteSpace(privilege.EnvironmentName))
                    {
                        // An environment name that matches nothing leaves environmentId null, so
                        // the privilege is logged as an error and not added.
                        environmentId = (await db.Environments_GetEnvironmentsAsync())
                            .Where(g => g.Environment_Name.Equals(privilege.EnvironmentName, StringComparison.InvariantCultureIgnoreCase))
                            .FirstOrDefault()?.Environment_Id;
                        if (environmentId == null)
                        {
                            scope.LogError($"Environment {privilege.EnvironmentName} not found; {(privilege.IsUser ? "user" : "group")} {privilege.PrincipalName} was not added.");
                            continue;
                        }
                    }

                    scope.LogInformation($"Create {(privilege.Restrict ? "restriction" : "permission")} for {(privilege.IsUser ? "user" : "group")} {privilege.PrincipalName}{(environmentId.HasValue ? " to " + privilege.EnvironmentName : string.Empty)}");
                    
                    // A null Privilege_Id adds a new row; IsUser maps to principal type "U" or
                    // "G", Restrict maps to privilege type "D" or "G", and a blank environment
                    // name leaves Environment_Id null.
                    await db.Security_AddPrivilegeAsync(
                        Privilege_Id: null,
                        Principal_Name: privilege.PrincipalName,
                        PrincipalType_Code: privilege.IsUser ? "U" : "G",
                        Role_Id: roleId,
                        Environment_Id: environmentId,
                        PrivilegeType_Code: privilege.Restrict ? "D" : "G"
                    );
                }

                // mirror behavior for removing permissions not included in the json
                if (this.Mirror)
                {
                    // Each stored privilege of this role is converted to a PermissionJsonModel and
                    // marked for deletion only when the role's JSON permission list does not
                    // contain it, as judged by that model's equality.
                    var deletions = otPrivileges.Where(p => p.Role_Id == roleId)
                        .Select(p => new { Privilege = p, Model = new PermissionJsonModel(p) })
                        .Where(p => !role.Permissions.Contains(p.Model));

                    foreach (var p in deletions)
                    {
                        scope.LogInformation($"Delete {(p.Model.Restrict ? "restriction" : "permission")} for {(p.Model.IsUser ? "user" : "group")} {p.Model.PrincipalName}{(p.Privilege.Environment_Id.HasValue ? " to " + p.Model.EnvironmentName : string.Empty)}");
                        await db.Security_RemovePrivilegeAsync(p.Privilege.Privilege_Id);
                    }
                }
            }
        }

        // delete old tasks
        if (this.Mirror)
        {
            var importedRoles = model.Tasks.Select(t => t.Name).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            // Distinct over the anonymous id/name pair collapses the per-task rows to one entry
            // per role; a role is deleted only when its name is absent from the imported names,
            // compared case-insensitively.
            var deletions = otRoleTasks.Select(r => new { r.Role_Id, r.Role_Name }).Distinct().Where(r => !importedRoles.Contains(r.Role_Name));
            foreach (var oldRole in deletions)
            {
                context.Log.LogInformation("Deleting task " + oldRole.Role_Name);
                await db.Security_DeleteRoleAsync(oldRole.Role_Id);
            }
        }

        if (this.DryRun)
            db.RollbackTransaction();
        else
            db.CommitTransaction();
    }
}
