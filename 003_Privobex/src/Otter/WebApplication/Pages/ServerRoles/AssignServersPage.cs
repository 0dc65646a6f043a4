/*
 * Shows a modal form that lists all servers in a multi-select box and saves the chosen set to the
 * role given by ServerRoleId. Servers already assigned to that role start out selected. The role
 * is looked up first, and if it is missing the modal closes before any control is built. On
 * postback the button handler joins the selected server ids and writes them with the role's name
 * and id. It then triggers the configuration runner for the role and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Controls;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    /// <summary>
    /// Assign servers to server role
    /// </summary>
    [CanonicalUrl("/roles/assign-servers")]
    [PageTitle("Assign Server Roles")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Roles_Manage)]
    internal sealed class AssignServersPage : OtterSimplePage
    {
        [QueryStringArgument]
        public int ServerRoleId { get; set; }

        /// <summary>
        /// The argument value becomes the ServerRoleId query string value that the property above
        /// receives.
        /// </summary>
        public static string BuildUrl(int serverId) => BuildUrlBase<AssignServersPage>(Arg("ServerRoleId", serverId));

        protected override void CreateChildControls()
        {
            var serverRole = DB.ServerRoles_GetServerRole(ServerRoleId);
            if (serverRole == null)
            {
                this.CloseModalWindow();
                return;
            }

            IList<Servers_Slim> allServers = DB.Servers_GetServersSlim(null);
            // The role id is passed here as a string, and the returned servers decide which ids
            // start selected.
            IList<Servers_Extended> roleServers = DB.ServerRoles_GetServerRoleServers(ServerRoleId.ToString());
            var txtServers = new Select2(allServers.Select(r => new Option(r.Server_Name, r.Server_Id.ToString())))
            {
                AllowMultiple = true,
                SelectedValues = roleServers
                    .Select(s => s.Server_Id.ToString())
                    .ToArray()
            };

            var updateButton = new PostBackButtonLink("Assign Server Roles", async () =>
            {
                string name = serverRole.ServerRole_Name;
                // Selecting servers 3 and 7, for example, gives "3,7". The whole selection is
                // sent, so servers cleared from the box are left out of the list.
                string servers = string.Join(",", txtServers.SelectedValues);
                int roleId = serverRole.ServerRole_Id;

                DB.ServerRoles_CreateOrUpdateServerRole(name, null, null, servers, null, null, roleId);

                await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(null, ServerRoleId, null);
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, "Removing server roles from box below unassign the role from the server."),
                new SlimFormField("Server:", serverRole.ServerRole_Name),
                new SlimFormField("Assigned servers:", txtServers),
                new ActionButtonContainer(updateButton, new CloseModalButtonLink { InnerText = "Close" })
            );
        }
    }
}
