/*
 * Restores access through the built-in user directory. It registers that directory under id 1,
 * disables every other directory, and switches web sign-in to username and password only. It then
 * makes sure an Admin user exists in an Administrators group that holds a role granting every
 * task. The steps run in sequence directly against the database and configuration, and the command
 * finishes by setting the Admin password.
 */
using System.ComponentModel;
using ConsoleMan;
using Privobex.Serialization;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Security.UserDirectories;

namespace Privobex.Otter.Service;

public partial class Program
{
    private sealed class ResetAdminPasswordCommand : IConsoleCommand
    {
        public static string Name => "resetadminpassword";
        public static string Description => "Switches to the built-in user directory and changes the Admin account password to \"Admin\".";
        public static void Configure(ICommandBuilder builder) { }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Console.WriteLine("Ensuring user directories exist...");
            // The directory type name comes from the DisplayName attribute on BuiltInDirectory, or
            // is null when that attribute is absent.
            var aiAttr = typeof(BuiltInDirectory).GetCustomAttributes(typeof(DisplayNameAttribute), true).FirstOrDefault() as DisplayNameAttribute;
            var aiType = aiAttr?.DisplayName ?? null;
            var builtIn = Persistence.SerializeToPersistedObjectXml(new BuiltInDirectory());
            // The serialized directory is stored under id 1, the same id that is enabled again
            // below.
            DB.UserDirectories_CreateOrUpdateDirectory(aiType, builtIn, null, 1);

            Console.WriteLine("Enabling only BuiltInDirectory...");
            var dirs = DB.UserDirectories_GetDirectories();
            foreach (var ud in dirs)
                DB.UserDirectories_SetEnabled(ud.UserDirectory_Id, Privobex.Data.YNIndicator.No);

            // Enabling id 1 after the loop matters, because the loop disables every directory,
            // including this one.
            DB.UserDirectories_SetEnabled(1, Privobex.Data.YNIndicator.Yes);

            Console.WriteLine("Setting UsernamePasswordAuthenticationEnabled to true...");
            OtterConfig.Web.UsernamePasswordAuthenticationEnabled = true;
            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            OtterConfig.Web.IntegratedAuthenticationEnabled = false;
            Console.WriteLine("Setting SAMLAuthenticationEnabled to false...");
            OtterConfig.Web.SAMLAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            var group = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, "Administrators", StringComparison.OrdinalIgnoreCase));
            if (group == null)
                DB.Users_CreateGroup("Administrators");

            Console.WriteLine("Ensuring \"Admin\" user ...");
            var admin = DB.Users_GetUsers().FirstOrDefault(u => string.Equals(u.User_Name, "Admin", StringComparison.OrdinalIgnoreCase));
            var isAdminAnAdmin = DB.Users_GetUsersInGroup("Administrators")
                .Any(u => string.Equals(u.User_Name, "Admin", StringComparison.OrdinalIgnoreCase));
            // An existing Admin outside the group is rewritten with its current display name and
            // email plus the Administrators membership. An existing member is left as it is, and a
            // missing account is created.
            if (admin != null && !isAdminAnAdmin)
            {
                Console.WriteLine("Adding Admin to Administrators group...");
                DB.Users_CreateOrUpdateUser(
                    "Admin",
                    admin.Display_Name,
                    admin.Email_Address,
                    "<groups><group>Administrators</group></groups>"
                );
            }
            else if (admin == null)
            {
                Console.WriteLine("No existing Admin account was found. Creating...");
                DB.Users_CreateOrUpdateUser(
                    "Admin",
                    "Admin",
                    null,
                    "<groups><group>Administrators</group></groups>"
                );
            }

            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            // The password is set on every path above, including for an account that already
            // existed.
            BuiltInDirectory.SetPassword("Admin", "Admin", false);

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // Reuses the id of an Administer role when one matches case-insensitively, or passes
            // null to create it. The task list is every task id joined by commas, so tasks 1, 2
            // and 5 give '1,2,5', and the role is refreshed with any tasks added since.
            var roleId = DB.Security_CreateOrUpdateRole(
                DB.Security_GetRoles(null).FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase))?.Role_Id,
                "Administer",
                "Allows unrestricted access to all functionality within ProGet.",
                string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString()))
            );
            Console.WriteLine("Assigning \"Administer\" task ...");
            // The role is granted to the Administrators group, which the Admin account was placed
            // in above.
            DB.Security_AddPrivilege(null, "Administrators", "G", roleId, null, "G");

            Console.WriteLine("Admin account reset.");

            return Task.FromResult(0);
        }
    }
}
