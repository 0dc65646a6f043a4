/*
 * Lists the server and server-role configuration plans of a raft, each with a link to its target,
 * its version history and a delete button. The listing matches plan names to existing servers and
 * roles by name, ignoring case, and shows an italic placeholder for names without a match.
 * Deletion goes through an Ajax method that checks ConfigurationPlans_Manage itself, against the
 * environments of the named server or role when one exists. Item types other than Server and
 * ServerRole are filtered out of the table and are not deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI.WebControls;
using Privobex.Agents;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Tabs;
using Privobex.Otter.WebApplication.Pages.Administration.Rafts;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Plans
{
    [CanonicalUrl("/plans/configuration")]
    [PageTitle("Configuration Plans")]
    internal sealed class ConfigurationPlansOverviewPage : RaftContentsPageBase<ConfigurationPlansOverviewPage>
    {
        /// <summary>
        /// With ForceManualTaskValidation the privilege checks are done in the method body, because
        /// the environments to check depend on the plan being deleted.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static Task DeletePlan(int raftId, string planName, string itemType, string environmentName)
        {
            // The item type arrives as text from the row's delete button and is parsed ignoring
            // case; a name that is not a RaftItemType makes Enum.Parse throw.
            var rt = (RaftItemType)Enum.Parse(typeof(RaftItemType), itemType, true);

            if (rt == RaftItemType.ServerRole)
            {
                // The role is matched with ==, an exact comparison; if none matches, the privilege
                // is checked without environment IDs.
                var role = DB.ServerRoles_GetServerRolesSlim().FirstOrDefault(r => r.ServerRole_Name == planName);
                var envIds = role == null ? null : DB.ServerRoles_GetServerRolesEnvironments(serverRoleId: role.ServerRole_Id).Select(e => e.Environment_Id);
                if (role != null) 
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.ConfigurationPlans_Manage, envIds);
                else
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.ConfigurationPlans_Manage);
            }
            else if (rt == RaftItemType.Server)
            {
                // When Servers_Extended has a first row, the check is restricted to the server's
                // Environments_Extended; otherwise the privilege is checked without environments.
                var server = DB.Servers_GetServerByName(planName);
                if (server.Servers_Extended.FirstOrDefault() != null)
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.ConfigurationPlans_Manage, server.Environments_Extended);
                else
                    WebUserContext.ValidatePrivileges(OtterSecuredTask.ConfigurationPlans_Manage);
            }
            else
            {
                // Any other item type deletes nothing and returns an already-finished task.
                return PrivobexLib.NullTask;
            }

            return DeleteItemAsync(raftId, rt, planName, environmentName);
        }

        protected override Banner CreateBanner() => new Banner("Plans");
        protected override ISimpleControl CreateUnderlinedTabs() => new PlanTabs(this.RaftId, PlanTabs.SelectedTab.Configuration);

        protected override IEnumerable<Element> CreateBodyContent(int raftId, IList<RaftItem> items)
        {
            using (var db = new DB.Context())
            {
                // Keeping only Server and ServerRole items means buildLink's
                // ArgumentOutOfRangeException is never reached for listed rows.
                items = items.Where(i => i.ItemType == RaftItemType.Server || i.ItemType == RaftItemType.ServerRole).ToList();
                var roles = db.ServerRoles_GetServerRolesSlim();
                var servers = db.Servers_GetServersSlim();

                // Both lookups ignore case, so a plan named "web01" finds a server named "WEB01";
                // ToDictionary throws if two names differ only by case.
                var serversByName = servers.ToDictionary(s => s.Server_Name, StringComparer.OrdinalIgnoreCase);
                var rolesByName = roles.ToDictionary(r => r.ServerRole_Name, StringComparer.OrdinalIgnoreCase);

                // These are never assigned, so every row's delete check asks
                // Environments_GetEnvironmentsForContext for the environments with a null server
                // and role.
                int? serverId = null;
                int? serverRoleId = null;

                // Viewing requires ConfigurationPlans_View in at least one environment; otherwise
                // only a warning is returned.
                if (!WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.ConfigurationPlans_View, db.Environments_GetEnvironments()))
                {
                    return new Element[]
                    {
                        InfoBox.Warning($"The current user ({WebUserContext.UserInfo.DisplayName}) does not have permission to view configuration plans.")
                    };
                }

                // An unmatched name is shown as italic text prefixed "[S]" for servers or "[R]"
                // for roles, in place of a button link.
                Func<RaftItem, Element> buildLink = item =>
                {
                    if (item.ItemType == RaftItemType.Server)
                    {
                        var server = serversByName.GetValueOrDefault(item.ItemName);
                        if (server == null) return new I("[S]" + item.ItemName);
                        else return new ServerButtonLink(server);
                    }
                    else if (item.ItemType == RaftItemType.ServerRole)
                    {
                        var role = rolesByName.GetValueOrDefault(item.ItemName);
                        if (role == null) return new I("[R]" + item.ItemName);
                        else return new ServerRoleButtonLink(role);
                    }

                    throw new ArgumentOutOfRangeException(nameof(item));
                };

                var jobs = db.Jobs_GetJobs(JobTypeCode.Configuration, JobStateCode.Pending).ToList();

                return new Element[]
                {
                    new StyledTable(
                        new StyledTableHeaderRow("Target", "Version", "Last Modified", ""),
                        from p in items
                        select new StyledTableRow(
                            new InlineButtonContainer(buildLink(p)) { Small = true },
                            new A(RaftItemVersionsPage.BuildUrl(raftId, p.ItemType, p.ItemName, RaftEnvironment), AH.CoalesceString(p.ItemVersion, "N/A")) { Attributes = { { "title", "Click to view version history..." } } },
                            FormatRaftItemDate(p.LastWriteTime.UtcDateTime),
                            new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeletePlan, raftId, p.ItemName, p.ItemType.ToString(), RaftEnvironment), "Are you sure you want to delete this plan?\n\n This cannot be undone.") { RefreshOnClose = true })
                            {
                                // The delete button shows only when the raft is writable and the
                                // user may manage plans in all of those environments; the
                                // environment query runs once for each row.
                                Visible = !RaftInfo.ReadOnly && WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_Manage, db.Environments_GetEnvironmentsForContext(serverId, serverRoleId).Select(e => e.Environment_Id))
                            }
                        ),
                        new StyledTableRow(new StyledTableCell("There are no configuration plans.") { ColumnSpan = 4 }) { Visible = items.Count == 0 }
                    ),
                    new P(
                        "To add a configuration plan, add it directly to the desired ",
                        new A("server") { Href = ListServersPage.BuildUrl() },
                        " or ",
                        new A("server role") { Href = ServerRolesOverviewPage.BuildUrl() },
                        "."
                    )
                };
            }
        }
    }
}
