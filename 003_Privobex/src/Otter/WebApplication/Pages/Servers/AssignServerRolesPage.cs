/*
 * Lets a user with the role-management task change which server roles are assigned to one server,
 * identified by the ServerId query argument. On render it loads the server with its current role
 * links and preselects those roles in a multi-select list of all roles. If the server is not
 * found, it closes the modal. Posting back clears the server's latest execution references, saves
 * the server with the new role list, triggers a routine configuration run for that server, and
 * closes the modal.
 */
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [ModalPage]
    [CanonicalUrl("/servers/assign-roles")]
    [PageTitle("Assign Server Roles")]
    [SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Roles_Manage)]
    internal sealed class AssignServerRolesPage : OtterSimplePage
    {
        [QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Builds the page URL with serverId as the ServerId query argument, which the framework
        /// binds back into the property.
        /// </summary>
        public static string BuildUrl(int serverId)
        {
            return BuildUrlBase<AssignServerRolesPage>(Arg(nameof(ServerId), serverId));
        }

        protected override void CreateChildControls()
        {
            var data = Servers_GetServer(this.ServerId, null);
            // One query result supplies both the server row and its current role links, which
            // preselect the list below.
            var server = data.Servers_Extended.FirstOrDefault();

            // An unknown ServerId closes the modal before any control is built.
            if (server == null)
            {
                this.CloseModalWindow();
                return;
            }

            var allServerRoles = ServerRoles_GetServerRolesSlim();

            // Each option shows the role name and uses the role ID as its value, so SelectedValues
            // holds ID strings.
            var txtServerRoles = new Select2(allServerRoles.Select(r => (Option)new(r.ServerRole_Name, r.ServerRole_Id.ToString())))
            {
                AllowMultiple = true,
                SelectedValues = data.ServerRoleServers_Extended.Select(sr => sr.ServerRole_Id.ToString()).ToArray()
            };

            var btnConfigureServer = new PostBackButtonLink("Assign Server Roles", async () =>
            {

                // flush any pending remediations since they are no longer valid
                Executions_SetLatestOnServers(server.Server_Id.ToString(), LatestCollection_Execution_Id: null, LatestRemediation_Execution_Id: null);

                // Rewrites the server with its current name, usage code and agent configuration
                // plus the chosen roles; selecting roles 3 and 7 gives "3,7", and an empty
                // selection gives an empty string.
                Servers_CreateOrUpdateServer(
                    Server_Name: server.Server_Name,
                    RoutineConfigurationUsage_Code: server.RoutineConfigurationUsage_Code,
                    ServerRoleIds_Csv: string.Join(",", txtServerRoles.SelectedValues),
                    EnvironmentIds_Csv: null,
                    Agent_Configuration: server.Agent_Configuration,
                    Active_Indicator: null,
                    CollectOperations_Csv: null,
                    Server_Id: server.Server_Id);

                // Runs only after the save has returned, so the runner is triggered for this
                // server once the new role list is stored.
                await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(
                    serverId: server.Server_Id,
                    serverRoleId: null,
                    environmentId: null
                );

                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, "Removing server roles from box below unassign the role from the server."),
                new SlimFormField("Server:", server.Server_Name),
                new SlimFormField("Assigned roles:", txtServerRoles),
                new ActionButtonContainer(
                    btnConfigureServer,
                    new CloseModalButtonLink() { InnerText = "Close" }
                )
            );
        }
    }
}
