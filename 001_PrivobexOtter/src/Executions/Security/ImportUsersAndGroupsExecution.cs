/*
 * Imports users and groups from a JSON document into the built-in user store inside one
 * transaction, which is rolled back for a dry run and committed otherwise. After the bytes are
 * deserialized and validated, groups missing from the store are created first, so the users
 * written next can refer to them. Each user is then created or updated with its group list and
 * password. With Mirror set, stored groups and users whose names the JSON lacks are deleted,
 * groups before users.
 */
using System.Xml.Linq;
using Privobex.Diagnostics;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Execution;
using Privobex.Otter.GeneralExecutions;
using Privobex.Otter.Security;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.Otter.Executions.Security;

public sealed class ImportUsersAndGroupsExecution : GeneralExecution
{
    [Persistent]
    public byte[]? UsersJson { get; set; }

    [Persistent]
    public bool Mirror { get; set; }

    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        using var stream = new MemoryStream(this.UsersJson!, false);
        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        using var jsonReader = new JsonTextReader(reader);
        var model = new JsonSerializer().Deserialize<AllUsersJsonModel>(jsonReader)!;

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
            context.Log.LogWarning("Dry run mode is enabled; user changes will not be saved.");

        if (this.Mirror)
            context.Log.LogInformation("Mirror enabled; missing groups and users will be removed.");

        // The current store is loaded into the same model type as the import, so group and user
        // names can be compared as case-insensitive sets.
        var existing = new AllUsersJsonModel(
            await db.Users_GetUsersAsync(),
            await db.Users_GetUserGroupsAsync(),
            await db.Users_GetGroupsAsync()
        );

        var existingGroups = existing.Groups.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        var existingUsers = existing.Users.Select(u => u.UserName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        using (var scope = context.Log.CreateChildScope("Import Groups"))
        {
            foreach (var group in model.Groups.Where(g => !existingGroups.Contains(g)))
            {
                scope.LogInformation("Creating group " + group);
                await db.Users_CreateGroupAsync(group);
                // Adding each created group keeps the set current, so the user step below finds
                // its spelling and the mirror step sees it as present in the JSON.
                existingGroups.Add(group);
            }
        }

        using (var scope = context.Log.CreateChildScope("Import Users"))
        {
            foreach (var user in model.Users)
            {
                if (existingUsers.Contains(user.UserName))
                {
                    scope.LogInformation("Updating user " + user.UserName);
                }
                else
                {
                    scope.LogInformation("Creating user " + user.UserName);
                }
                
                // Each group name is replaced by the stored spelling when one matches
                // case-insensitively, or kept as written otherwise, and the result is serialized
                // unformatted; for example, groups ["admins"] with a stored "Admins" give
                // <groups><group>Admins</group></groups>.
                var groups = new XElement("groups",
                    user.Groups.Select(
                        l => new XElement("group",
                            existingGroups.FirstOrDefault(g => g.Equals(l, StringComparison.InvariantCultureIgnoreCase)) ?? l
                            )
                        )
                ).ToString(SaveOptions.DisableFormatting);
                
                await db.Users_CreateOrUpdateUserAsync(user.UserName, user.DisplayName, user.EmailAddress, groups);

                // A non-blank plain password is set through BuiltInDirectory.SetPassword with
                // clearChangePasswordFlag false; otherwise the PasswordBytes and SaltBytes from
                // the JSON are written as given.
                if (!string.IsNullOrWhiteSpace(user.Password))
                {
                    scope.LogDebug("Setting password for " + user.UserName);
                    BuiltInDirectory.SetPassword(user.UserName, user.Password, clearChangePasswordFlag: false, db);
                }
                else
                {
                    scope.LogDebug("Setting password bytes for " + user.UserName);
                    await db.Users_SetPasswordAsync(user.UserName, user.PasswordBytes, user.SaltBytes);
                }
            }
        }

        if (this.Mirror)
        {
            using (var scope = context.Log.CreateChildScope("Removing Groups"))
            {
                var newGroups = model.Groups.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                foreach (var remove in existingGroups.Where(g => !newGroups.Contains(g)))
                {
                    scope.LogInformation("Deleting group " + remove);
                    await db.Users_DeleteGroupAsync(remove);
                }
            }

            using (var scope = context.Log.CreateChildScope("Removing Users"))
            {
                var newUsers = model.Users.Select(u => u.UserName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                // existingUsers is the snapshot taken before the import and is not updated, but
                // every user created in this run is in newUsers, so none of them is deleted.
                foreach (var remove in existingUsers.Where(u => !newUsers.Contains(u)))
                {
                    scope.LogInformation("Deleting user " + remove);
                    await db.Users_DeleteUserAsync(remove);
                }
            }
        }

        if (this.DryRun)
            db.RollbackTransaction();
        else
            db.CommitTransaction();
    }

}
