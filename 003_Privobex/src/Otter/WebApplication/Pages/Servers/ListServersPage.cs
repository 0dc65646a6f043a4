/*
 * Renders the server list page. All lookup data is loaded inside one database context:
 * environments, roles, role dependencies, and which servers belong to which environment and role.
 * Each server the user may manage is then turned into a table row, and rows that fail the
 * query-string filters for name, agent type, status, environment and role are skipped. The same
 * query-string properties are bound to the banner's dropdowns through SimpleFilter, and BuildUrl
 * and BuildBulkEditUrl link back here with the filters kept. Bulk edit mode makes rows selectable
 * and replaces the normal action bar with the bulk delete and edit box.
 */
using Privobex.Data;
using Privobex.Licensing;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Servers;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Servers.Editing;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using A = Privobex.Web.Controls.SimpleHtml.A;
using Agent = Privobex.Extensibility.Agents.Agent;
using Div = Privobex.Web.Controls.SimpleHtml.Div;
using Option = Privobex.Web.Controls.SimpleHtml.Option;
using Select = Privobex.Web.Controls.SimpleHtml.Select;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    /// <summary>
    /// The page-level privilege check is empty, so access is narrowed per server inside
    /// CreateChildControls rather than for the page as a whole.
    /// </summary>
    [CanonicalUrl("/servers")]
    [LicenseNotRequired]
    [PageTitle("Servers")]
    internal sealed class ListServersPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Kept when the server name contains this text, ignoring case; null or empty shows every
        /// name.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? SearchTerm { get; set; }

        /// <summary>
        /// When set, only servers with a membership in this environment are listed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// When set, a server matches if it has the role directly or through a resolved role
        /// dependency. This also changes how a drifted server's status block is coloured.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        /// <summary>
        /// Either "HasError" or one of the ConflatedStatus values offered in the status dropdown;
        /// empty means no status filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Status { get; set; }

        /// <summary>
        /// Compared, ignoring case, with the name that FilterableAgentTypeNames gives the server's
        /// agent.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? AgentType { get; set; }

        /// <summary>
        /// Kept as text and parsed to a row limit; when parsing yields no number, the limit is
        /// int.MaxValue.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Count { get; set; }

        /// <summary>
        /// Makes table rows selectable, suppresses the empty-table message and shows the bulk
        /// action box in place of the normal action bar.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool BulkEdit { get; set; }

        /// <summary>
        /// Count and BulkEdit are not part of this URL, so links built here always open in normal
        /// mode with no row limit.
        /// </summary>
        public static string BuildUrl(
            int? environmentId = null, 
            int? serverRoleId = null, 
            string? agentType = null,
            string? status = null,
            string? searchTerm = null)
        {
            return HttpArgumentProvider.BuildUrl<ListServersPage>(
                Arg("EnvironmentId", environmentId),
                Arg("ServerRoleId", serverRoleId),
                Arg("Status", status),
                Arg("AgentType", agentType),
                Arg("SearchTerm", searchTerm)
            );
        }
        /// <summary>
        /// Rebuilds the current page URL with all current filters except Count, plus the requested
        /// bulk edit flag; it drives both "Bulk Edit" and "Exit bulk edit".
        /// </summary>
        private string BuildBulkEditUrl(bool bulkEdit)
        {
            return HttpArgumentProvider.BuildUrl<ListServersPage>(
                Arg("EnvironmentId", this.EnvironmentId),
                Arg("ServerRoleId", this.ServerRoleId),
                Arg("Status", this.Status),
                Arg("AgentType", this.AgentType),
                Arg("SearchTerm", this.SearchTerm),
                Arg("BulkEdit", bulkEdit)
            );
        }

        /// <summary>
        /// Builds the table and the filter and action controls in one pass; every database read
        /// happens before the row loop starts.
        /// </summary>
        protected override void CreateChildControls()
        {
            SortedList<int, Environments_Extended> environments;
            SortedList<int, ServerRoles_Slim> roles;
            ILookup<int, Environments_Extended> environmentServers;
            ILookup<int, ServerRoleDependencies_Extended> roleDependencies;

            using (var DB = new Privobex.Otter.Data.DB.Context())
            {
                // Keyed by id so the membership lookups below can index directly. A membership row
                // whose environment or role id is missing from these lists would make the
                // SortedList indexer throw.
                environments = DB.Environments_GetEnvironments().ToSortedList(e => e.Environment_Id);
                roles = DB.ServerRoles_GetServerRolesSlim().ToSortedList(r => r.ServerRole_Id);
                roleDependencies = DB.ServerRoles_GetServerRoleDependencies(null).ToLookup(r => r.ServerRole_Id);
                // Maps each server id to its environment records. Indexing an ILookup with an
                // unknown key yields an empty sequence, so servers with no environment need no
                // special handling later.
                environmentServers = DB.EnvironmentServers_GetEnvironmentServers().ToLookup(s => s.Server_Id, s => environments[s.Environment_Id]);
                var serverRoleServers = DB.ServerRoles_GetAllServerRoleServers();
                var serverRolesMap = serverRoleServers.ToLookup(s => s.Server_Id, s => roles[s.ServerRole_Id]);

                // After this query, the dependency map is built for each server: its roles'
                // dependency rows are gathered and de-duplicated, then expanded through
                // GetAllDependenciesInclusive using the same lookup. Rows whose depended-on role
                // the server already has directly are dropped, so only inherited roles remain. For
                // example, if Web depends on Base and the server has both, the Web→Base row is
                // removed.
                var servers = DB.Servers_GetServers(true)
                    .Where(s => string.IsNullOrEmpty(this.SearchTerm) || s.Server_Name.IndexOf(this.SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Where(s => WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_Manage, environmentServers[s.Server_Id])) // a user might have access to the server, but none of its environments
                    .ToList();

                // preload roles 'n deps 'n stuff
                var allDependenciesMap = serverRolesMap
                    .SelectMany(s => s
                        .SelectMany(r => roleDependencies[r.ServerRole_Id])
                        .Distinct(new ServerRoleDependencyComparer())
                        .GetAllDependenciesInclusive(d => roleDependencies[d.ServerRole_Id], new ServerRoleDependencyComparer())
                        .Where(d => !s.Any(r => r.ServerRole_Id == d.DependsOn_ServerRole_Id)) // don't show dependencies that the server is directly associated with
                        .Select(d => new { s, d }))
                    .ToLookup(dep => dep.s.Key, dep => dep.d);

                // The fifth, untitled column holds the per-row action buttons; selection is only
                // switched on in bulk edit mode.
                var table = new AhTable(new AhTableHeaderRow("Name", "Status", "Environment", "Roles", ""))    
                {
                    ID = "tblServers"
                };
                table.Classes.Add("servers-list");
                table.AllowSelecting = this.BulkEdit;

                // Remaining row budget. It is counted down only after every filter has passed, so
                // it limits matching rows, not scanned servers.
                int maxRows = Privobex.AH.ParseInt(this.Count) ?? int.MaxValue;

                // Rows come out in name order, and any filter can skip a server with continue at
                // several points below.
                foreach (Servers_Extended server in servers.OrderBy(s => s.Server_Name))
                {
                    var canManageServers = WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_Manage, environmentServers[server.Server_Id]);
                    // Deleting is hidden whenever infrastructure sync is enabled, even for users
                    // who may manage the server.
                    var canDeleteServers = canManageServers && !OtterConfig.InfrastructureSync.Enabled;

                    // Ids of this server's roles whose configuration state code is "D". These
                    // drive the drift mark on role buttons and the status colour check. The whole
                    // role-server list is scanned once per server.
                    var driftedRoles = serverRoleServers
                        .Where(r => server.Server_Id == r.Server_Id && r.ConfigurationState_Code == "D")
                        .Select(r => r.ServerRole_Id)
                        .ToHashSet();

                    // Starts as a plain link to the details page; later steps may wrap it in
                    // strike-through or an error block, then place it in a cell with a
                    // description.
                    SimplePageControl statusDescriptionHtml = new A(ServerDetailsPage.BuildUrl(server.Server_Name), server.Server_Name);
                    SimplePageControl statusHtml;
                    ConflatedStatus serverStatus;
                    SimplePageControl environmentHtml, rolesHtml;

                    // If the agent configuration fails to deserialize or describe, the name is
                    // shown as an error and the row continues. In that case the AgentType filter
                    // inside this block is never reached, so such servers stay listed whatever
                    // type is selected.
                    try
                    {
                        var agent = Serialization.Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration, true);

                        var agentType = FilterableAgentTypeNames.GetAgentTypeName(agent);

                        var agentDescription = agent.GetDescription(server);
                        // Server information is optional; when its configuration text is empty,
                        // the OS part of the description becomes an empty string.
                        var serverInfo = !String.IsNullOrEmpty(server.ServerInformation_Configuration) ?
                            Serialization.Persistence.DeserializeFromPersistedObjectXml<ServerInformation>(server.ServerInformation_Configuration, false) :
                            null;

                        // Inactive servers are struck through; otherwise an agent status code of
                        // "E" marks the name as an error.
                        if (server.Active_Indicator == YNIndicator.No)
                            statusDescriptionHtml = new Element("s", statusDescriptionHtml);
                        else if (server.AgentStatus_Code == "E")
                            statusDescriptionHtml = InfoBlock.Error(statusDescriptionHtml);

                        // The description under the name is "Demo Server" for a local agent in
                        // demo mode. Otherwise it shows the encoded OS name plus the agent
                        // description in parentheses, inserted as unencoded HTML.
                        statusDescriptionHtml = new AhTableCell(
                            statusDescriptionHtml,
                            new Div(
                                agent is LocalAgent localAgent && localAgent.DemoMode
                                    ? (object)"Demo Server"
                                    : (object)new SimplePageControl(

                                        new LiteralHtml(serverInfo?.OperatingSystem ?? string.Empty, encode: true),
                                        " ",
                                        new LiteralHtml($"({agentDescription?.ToHtml()})", encode: false)
                                    )
                            )
                            {
                                Class = "description"
                            }
                        );

                        // filter that junk!
                        if (!String.IsNullOrEmpty(this.AgentType) && !String.Equals(agentType, this.AgentType, StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    catch
                    {
                        statusDescriptionHtml = InfoBlock.Error(statusDescriptionHtml);
                    }

                    // The status filter that follows keeps a server when Status is empty, equals
                    // this status, or is "HasError" and the server has an error. For example,
                    // Status "HasError" with HasError false and a status other than "HasError"
                    // skips the row.
                    serverStatus = new ConflatedStatus(server);

                    // more filtering!
                    if (
                        !String.IsNullOrEmpty(this.Status)
                        && (
                            this.Status != "HasError" || !serverStatus.HasError
                        )
                        && (
                            this.Status != serverStatus.Status
                        )
                    )
                    {
                        continue;
                    }

                    var statusInfoBlock = serverStatus.CreateInfoBlock();
                    // When filtering by role, a server drifted only in other roles shows an Info
                    // block instead of the usual drift block. For example, with ServerRoleId 7 and
                    // drifted roles {3}, the block is downgraded.
                    if (this.ServerRoleId != null && serverStatus.IsDrifted && !driftedRoles.Contains(this.ServerRoleId.Value))
                    {
                        statusInfoBlock.BlockType = InfoBlockType.Info;
                    }

                    statusHtml = new AhTableCell(statusInfoBlock);
                    // Labels the routine configuration mode. Code "N" gets no label at all, and
                    // any code not listed shows "unknown".
                    var remediationMode = server.RoutineConfigurationUsage_Code switch {
                        "A" => "remediate immediately",
                        "M" => "remediate on-demand",
                        "V" => "verify/report only",
                        _ => "unknown" 
                    };
                    if (server.RoutineConfigurationUsage_Code != "N")
                    {
                        ((AhTableCell)statusHtml).Controls.Add(new Div(remediationMode)
                        {
                            Class = "description",
                        });
                    }

                    // All three are lookups, so a server with no environments, roles or
                    // dependencies gets empty sequences rather than a missing key.
                    var serverEnvironments = environmentServers[server.Server_Id];
                    var serverRoles = serverRolesMap[server.Server_Id];
                    var serverRoleDependencies = allDependenciesMap[server.Server_Id];

                    if (this.EnvironmentId != null && !serverEnvironments.Any(e => e.Environment_Id == this.EnvironmentId))
                        continue;
                    // A server passes the role filter if it has the role directly or through a
                    // dependency that was kept in the map above.
                    if (this.ServerRoleId != null && !serverRoles.Any(r => r.ServerRole_Id == this.ServerRoleId) && !serverRoleDependencies.Any(d => d.DependsOn_ServerRole_Id == this.ServerRoleId))
                        continue;

                    // Environments are shown as small buttons sorted by name, or as "no
                    // environments" in italics.
                    if (serverEnvironments.Any())
                        environmentHtml = new InlineButtonContainer(serverEnvironments.OrderBy(e => e.Environment_Name).Select(e => new EnvironmentButtonLink(e)))
                        {
                            Small = true
                        };
                    else
                        environmentHtml = new I("no environments");

                    // Direct roles come first, sorted by name, followed by inherited roles drawn
                    // light. Both groups are flagged when that role id is in driftedRoles. The
                    // sequence is lazy and is enumerated again by Any and by the container.
                    var shownButtons = serverRoles.OrderBy(r => r.ServerRole_Name).Select(r => new ServerRoleButtonLink(r) { Drifted = driftedRoles.Contains(r.ServerRole_Id) })
                        .Concat(serverRoleDependencies.OrderBy(d => d.DependsOn_ServerRole_Name).Select(d => new ServerRoleButtonLink(d) { Light = true, Drifted = driftedRoles.Contains(d.DependsOn_ServerRole_Id) }));

                    if (shownButtons.Any())
                        rolesHtml = new InlineButtonContainer(shownButtons)
                        {
                            Small = true
                        };
                    else
                        rolesHtml = new I("no roles");

                    // Post-decrement check. With Count "25", the first 25 matching rows see 25
                    // down to 1 and are added; the 26th sees 0 and ends the loop, so no later
                    // servers are examined.
                    if (maxRows-- <= 0)
                        break;

                    // The row's DataId carries the server id. The remediate link appears only for
                    // servers in on-demand mode ("M") that are drifted and manageable by this
                    // user. The delete button updates the table when its dialog closes.
                    table.AddRow(
                        new AhTableRow(
                        statusDescriptionHtml,
                        statusHtml,
                        environmentHtml,
                        rolesHtml,
                        new ActionButtonContainer(
                            new ModalHyperLink(CreateRemediatingJobPage.BuildUrl(server.Server_Id, null), "")
                            {
                                Visible = server.RoutineConfigurationUsage_Code == "M" && serverStatus.IsDrifted && canManageServers,
                                Class = "icon run",
                                Title = "Remediate drift..."
                            },
                            new SmallDeleteButton(DeleteServerPage.BuildUrl(server.Server_Id))
                            {
                                Visible = canDeleteServers,
                                UpdateOnClose = table
                            }
                        ))
                    { DataId = server.Server_Id.ToString() });
                }

                // empty message if no rows have been added
                if (table.Body.Rows.Count == 0 && !this.BulkEdit)
                    table.AddRow(new AhTableRow(new AhTableCell("There are no servers that match the specified criteria.")
                    {
                        ColumnSpan = 5,
                    }));

                // These controls are bound to query-string names in SimpleFilter below; empty
                // option values stand for "no filter".
                var txtSearchTerm = new AhTextInput();
                var ddlEnvironments = new Select(
                    new Option("all environments", ""),
                    environments.Values.OrderBy(e => e.Environment_Name).Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
                );
                var ddlRoles = new Select(
                    new Option("all roles", ""),
                    roles.Values.OrderBy(r => r.ServerRole_Name).Select(e => new Option(e.ServerRole_Name, e.ServerRole_Id.ToString()))
                );
                var ddlAgentTypes = new Select(
                    new Option("all types", ""),
                    new Option(FilterableAgentTypeNames.LocalAgent),
                    new Option(FilterableAgentTypeNames.TcpAgent),
                    new Option(FilterableAgentTypeNames.PowerShellAgent),
                    new Option(FilterableAgentTypeNames.SshAgent),
                    new Option(FilterableAgentTypeNames.Other)
                );
                // Option values match what the status filter compares against: "HasError" or the
                // ConflatedStatus constants.
                var ddlStatus = new Select(new Option("any status", ""),
                    new Option("any error", "HasError"),
                    new Option("Current", ConflatedStatus.Current),
                    new Option("Drifted", ConflatedStatus.Drifted),
                    new Option("Ready", ConflatedStatus.NoCollection),
                    new Option("Disabled", ConflatedStatus.Disabled)
                );
                // Row limit choices; "all" comes last.
                var ddlCount = new Select(
                    new[] { 25, 50, 100, 250, 500, 1000 }.Select(i => new Option(i.ToString())),
                    new Option("all")
                );

                // Each key matches a query-string property name on this page, tying the control to
                // the argument that filters the table.
                this.HeadContent.Add(new SimpleFilter(table)
                {
                    { "SearchTerm", txtSearchTerm },
                    { "ServerRoleId", ddlRoles },
                    { "EnvironmentId", ddlEnvironments },
                    { "Status", ddlStatus },
                    { "AgentType", ddlAgentTypes },
                    { "Count", ddlCount }
                });

                string mainModeActions = string.Empty;
                // Banner holds the filter controls; the content area holds the warnings,
                // onboarding, the normal or bulk action area, and the table.
                this.MainContent.Add(
                    new Banner(
                        "Servers",
                        new BannerSection("Search name:", new Div(txtSearchTerm)
                        {
                            Class = "search-container"
                        }),
                        new BannerSection("Environment:", ddlEnvironments),
                        new BannerSection("Role:", ddlRoles),
                        new BannerSection("Type:", ddlAgentTypes),
                        new BannerSection("Status:", ddlStatus),
                        new BannerSection("Count:", ddlCount)
                    ),
                    new ContentContainer(
                        new InfrastructureSyncWarningBox(),
                        new OnboardingUtil(this).CreateOnboardingControls(),
                        new ActionButtonContainer(
                            new MultiButtonLink(
                                new A(SelectAgentTypePage.BuildUrl(), "Add Server")
                                {
                                    Visible = !OtterConfig.InfrastructureSync.Enabled
                                }.ToModalLink(table),
                                new A(this.BuildBulkEditUrl(true), "Bulk Edit"),
                                new PostBackButtonLink("Refresh Statuses", () =>
                                    {
                                        // Starts the "Server Checker" executer, blocks this
                                        // request for one second, then redirects to the page with
                                        // no filters.
                                        OtterServiceMessenger.RunExecuter("Server Checker", null);

                                        Thread.Sleep(1000);

                                        this.Context.Response.Redirect(BuildUrl());
                                    })
                                {
                                    Class = string.Empty
                                }
                            )
                        )
                        {
                            // The normal action bar is only shown outside bulk edit and to users
                            // allowed to manage servers.
                            Visible = !this.BulkEdit && WebUserContext.CanPerformTask(OtterSecuredTask.Servers_Manage)
                        },
                        mainModeActions,
                        new InfoBox(
                            InfoBoxType.Important,
                            new P("Bulk Edit Mode is currently enabled, which allows you to edit or delete multiple servers by selecting them and using one of the buttons below"),
                            new ActionButtonContainer(
                                new BulkEditButtonLink(BulkDeleteServersPage.BuildUrl(), "Delete selected", table)
                                {
                                    Color = ButtonColor.Red,
                                    Solid = true
                                },
                                new BulkEditButtonLink(BulkEditServersPage.BuildUrl(), "Edit selected", table)
                                {
                                    Color = ButtonColor.Blue,
                                    Solid = true
                                },
                                new ButtonLink(this.BuildBulkEditUrl(false), "Exit bulk edit")
                                {
                                    Solid = false,
                                    Color = ButtonColor.Gray
                                }
                            )
                        )
                        {
                            // The exact counterpart of the normal action bar: shown only in bulk
                            // edit mode, with the same permission check.
                            Visible = BulkEdit && WebUserContext.CanPerformTask(OtterSecuredTask.Servers_Manage)
                        },
                        new BorderBox(table)
                    )
                );
            }
        }

        /// <summary>
        /// Intentionally empty; rows are limited per server by the environment permission check.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }

        protected override void AddSideBySideResources()
        {
            // Adds the page's own stylesheet next to the page.
            this.IncludeClientResource(new StylesheetResource("~/pages/servers/listserverspage.cs.css"));
        }

        /// <summary>
        /// Display names that serve both as the agent type dropdown entries and as the text
        /// compared with the AgentType argument.
        /// </summary>
        private static class FilterableAgentTypeNames
        {
            public static readonly string TcpAgent = "Privobex Agent";
            public static readonly string PowerShellAgent = "PowerShell";
            public static readonly string SshAgent = "SSH";
            public static readonly string LocalAgent = "Local";
            public static readonly string Other = "Other";

            /// <summary>
            /// Matches the agent's runtime type in case order; any agent not matched by the four
            /// listed types, including null, is reported as "Other".
            /// </summary>
            public static string GetAgentTypeName(Agent agent)
            {
                return agent switch {
                    Privobex.Otter.Extensions.Agents.Tcp.TcpAgent => TcpAgent,
                    Privobex.Otter.Extensions.Agents.PowerShell.PowerShellAgent => PowerShellAgent,
                    Privobex.Otter.Extensions.Agents.Ssh.SshAgent => SshAgent,
                    Privobex.Otter.Extensions.Agents.Local.LocalAgent => LocalAgent,
                    _ => Other
                };
            }
        }
    }
}
