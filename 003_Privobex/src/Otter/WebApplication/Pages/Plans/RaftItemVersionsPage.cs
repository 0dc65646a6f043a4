/*
 * Shows the version history of one raft item and offers compare and edit links per version. It
 * opens the raft given in the query string, or the default raft when none is given, points a
 * pipeline raft at the requested environment, loads the item and checks the view privilege for its
 * type. It then lists the versions, capped by the Count argument. Each row gets a compare link
 * unless it is the current version, and an edit link whose target and permission check depend on
 * the item type. Per-server permission results are cached in a case-insensitive dictionary for the
 * life of the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Assets;
using Privobex.Otter.WebApplication.Pages.Plans.Editor;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Web;

namespace Privobex.Otter.WebApplication.Pages.Plans
{
    [CanonicalUrl("/rafts/items/versions")]
    [PageTitle("Raft Item Versions")]
    internal sealed class RaftItemVersionsPage : OtterSimplePageBase
    {
        /// <summary>
        /// Caches, by server name, whether the user may manage configuration plans in every
        /// environment of that server, so repeated rows do not query again.
        /// </summary>
        private readonly Dictionary<string, bool> serverPermissions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// CanManageRoleConfigurationPlan reads this case-insensitively by role name before it
        /// queries the database.
        /// </summary>
        private readonly Dictionary<string, bool> rolePermissions = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the query string this page reads back; raftId and environment may be null, which
        /// selects the default raft and no environment.
        /// </summary>
        public static string BuildUrl(int? raftId, RaftItemType itemType, string itemName, string environment = null)
        {
            return HttpArgumentProvider.BuildUrl<RaftItemVersionsPage>(
                Arg("RaftId", raftId),
                Arg("ItemName", itemName),
                Arg("ItemType", itemType),
                Arg("Environment", environment)
            );
        }

        [QueryStringArgument]
        public RaftItemType ItemType { get; set; }
        [QueryStringArgument]
        public string ItemName { get; set; }
        /// <summary>
        /// Either "all" or a row count; anything else falls back to the default described below.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Environment { get; set; }

        protected override async Task CreateChildControlsAsync()
        {
            var table = new StyledTable(new StyledTableHeaderRow("Version", "Modified", ""));

            bool any = false;
            RaftItem item;

            // The raft is disposed when the block ends, so every raft query stays inside it; item
            // is declared outside so the banner can use it afterwards.
            using (var raft = this.RaftId == null ? Factory.CreateDefaultRaft(OpenRaftOptions.Full) : Factory.CreateRaft(this.RaftId.Value, OpenRaftOptions.Full))
            {
                // An unknown raft id gives a 404, not a null reference further down.
                if (raft == null)
                    throw new HttpException(404, "Raft not found.");

                // The environment must be set before the item and its versions are read, so that
                // both come from that environment of the pipeline.
                if (raft is PipelineRaftRepository pipelineRaft)
                    pipelineRaft.SetEnvironment(this.Environment);

                // A missing item gives a 404; the privilege check comes after this because the
                // required task depends on the item type.
                item = await raft.GetRaftItemAsync(this.ItemType, this.ItemName) ?? throw new HttpException(404, "Raft item not found");
                WebUserContext.ValidatePrivileges(CompareRaftItemVersionsPage.GetViewTask(this.ItemType));
                WebUserContext.CanPerformTask(CompareRaftItemVersionsPage.GetManageTask(this.ItemType));

                IEnumerable<RaftItemVersion> versions;
                // Rafts that cannot list versions turn the NotSupportedException into a 400
                // response.
                try
                {
                    versions = await raft.GetRaftItemVersionsAsync(this.ItemType, item.ItemName);
                }
                catch (NotSupportedException)
                {
                    throw new HttpException(400, "Raft does not support versioning.");
                }

                // When Count is "all", every version is shown; when it is absent or does not parse to a number, 25 rows are shown.
                foreach (var version in string.Equals(this.Count, "all", StringComparison.OrdinalIgnoreCase) ? versions : versions.Take(Privobex.AH.ParseInt(this.Count) ?? 25))
                {
                    any = true;

                    table.Rows.Add(
                        new StyledTableRow(
                            version.Version,
                            WUtil.FormatFriendlyUserActionTime(version.User, version.Timestamp),
                            new ActionButtonContainer(
                                new Span(
                                    new A(CompareRaftItemVersionsPage.BuildUrl(this.RaftId, item, version, this.Environment), "compare with current"),
                                    " | "
                                )
                                {
                                    // On the row whose version equals the item's current version,
                                    // comparing with itself is pointless, so the link and its
                                    // separator are hidden.
                                    Visible = item.ItemVersion != version.Version
                                },
                                this.GetEditLink(raft.RaftId, item, version)
                            )
                        )
                    );
                }
            }

            // Whether Count filtered everything out or the raft has no history, a single
            // placeholder row spanning the three columns is shown.
            if (!any)
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no versions of this raft item.") { ColumnSpan = 3 }));

            // The options mirror the values that the Count argument accepts: the listed numbers
            // plus "all".
            var countSelect = new Select(
                new[] { 25, 50, 100, 250, 500 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );

            // The select is registered under "Count", the same query argument that caps the rows
            // above.
            var filter = new SimpleFilter(table)
            {
                { "Count", countSelect }
            };

            this.HeadContent.Add(filter);

            var banner = new BreadcrumbBanner(this.RaftId, item);
            banner.Heading.InnerText = this.ItemName + " Versions";
            banner.Banner.Controls.Add(new BannerSection("Count:", countSelect));

            this.MainContent.Add(banner, new ContentContainer(table));
        }

        /// <summary>
        /// Configuration-plan and orchestration types are checked first, each against its own task;
        /// every other type needs Assets_Manage. A null result renders no edit link. For example, a
        /// server configuration whose servers the user may not manage fails the first test and
        /// matches no later type, so it gets no link even with Assets_Manage.
        /// </summary>
        private A GetEditLink(int raftId, RaftItem item, RaftItemVersion version)
        {
            if (item.ItemType == RaftItemType.ServerConfiguration && this.CanManageServerConfigurationPlan(item.ItemName))
            {
                return new PopupHyperlink(PlanEditorPage.BuildUrl(raftId, item.ItemType, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }

            if (item.ItemType == RaftItemType.RoleConfiguration && this.CanManageRoleConfigurationPlan(item.ItemName))
            {
                return new PopupHyperlink(PlanEditorPage.BuildUrl(raftId, item.ItemType, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }

            if (item.ItemType == RaftItemType.Orchestration && WebUserContext.CanPerformTask(OtterSecuredTask.OrchestrationPlans_Manage))
            {
                return new PopupHyperlink(PlanEditorPage.BuildUrl(raftId, item.ItemType, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }

            if (!WebUserContext.CanPerformTask(OtterSecuredTask.Assets_Manage))
                return null;

            if (item.ItemType == RaftItemType.PackagingSpecification)
            {
                return new PopupHyperlink(PlanEditorPage.BuildUrl(raftId, item.ItemType, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }
            else if (item.ItemType == RaftItemType.Script)
            {
                return new PopupHyperlink(EditScriptPage.BuildUrl(raftId, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }
            else if (item.ItemType == RaftItemType.TextTemplate)
            {
                return new PopupHyperlink(EditTextTemplatePage.BuildUrl(raftId, item.ItemName, version: version.Version, environment: this.Environment), "edit");
            }

            return null;
        }

        /// <summary>
        /// The server's environment ids are passed to CanPerformTaskInAllEnvironments, so one
        /// environment without manage rights denies the whole server. The first answer for a name
        /// is stored and reused.
        /// </summary>
        private bool CanManageServerConfigurationPlan(string serverName)
        {
            if (!this.serverPermissions.TryGetValue(serverName, out bool can))
            {
                var s = DB.Servers_GetServerByName(serverName);
                var environments = s.Environments_Extended.Select(e => e.Environment_Id);
                can = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_Manage, environments);
                this.serverPermissions.Add(serverName, can);
            }

            return can;
        }
        /// <summary>
        /// Looks the role up by name ignoring case. A name that matches no role returns true, so
        /// editing is allowed; otherwise every environment of the role must grant the manage task.
        /// </summary>
        private bool CanManageRoleConfigurationPlan(string roleName)
        {
            if (!this.rolePermissions.TryGetValue(roleName, out bool can))
            {
                using (var context = new DB.Context())
                {
                    var r = context.ServerRoles_GetServerRolesSlim().FirstOrDefault(role => string.Equals(role.ServerRole_Name, roleName, StringComparison.OrdinalIgnoreCase));
                    if (r == null)
                        return true;

                    var environments = context.Environments_GetEnvironmentsForContext(null, r.ServerRole_Id, null).Select(e => e.Environment_Id).ToList();
                    can = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_Manage, environments);
                }
            }

            return can;
        }
    }
}
