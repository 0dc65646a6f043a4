/*
 * Renders the servers list page: one data snapshot is loaded, and the filter banner, the agent
 * upgrade alert and the server table are built from it. ServersPageData.Get loads environments,
 * roles, role dependencies and configurations into per-server lookups. It keeps only servers the
 * user may view and whose name contains the search term. BuildTable then walks those servers by
 * name and applies the query-string filters for agent type, environment, role and status. It stops
 * once the Count limit is reached. PartialRender rebuilds only the table, and BuildUrl creates
 * links that preset the same filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Extensibility.Agents;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Servers;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.PageFree.Authorization;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [CanonicalUrl("/servers")]
    [PageTitle("Servers")]
    [Privobex.Licensing.LicenseNotRequired]
    internal sealed class ServersOverviewPage : OtterSimplePageBase, IPrivilegesValidator
    {
        /// <summary>
        /// Each name here is shown in the type dropdown and is also compared, ignoring case, with
        /// the AgentType query argument in BuildTable.
        /// </summary>
        private static class FilterableAgentTypeNames
        {
            public static readonly string TcpAgent = "Privobex Agent";
            public static readonly string PowerShellAgent = "PowerShell";
            public static readonly string SshAgent = "SSH";
            public static readonly string LocalAgent = "Local";
            public static readonly string Other = "Other";

            /// <summary>
            /// The first matching type check decides the name, and any other agent class falls into
            /// Other. Servers whose agent cannot be loaded get "Unknown" in BuildTable instead of a
            /// name from here.
            /// </summary>
            public static string GetAgentTypeName(Agent agent)
            {
                if (agent is TcpAgent _) return TcpAgent;
                if (agent is PowerShellAgent _) return PowerShellAgent;
                if (agent is SshAgent _) return SshAgent;
                if (agent is LocalAgent _) return LocalAgent;

                return Other;
            }
        }

        /// <summary>
        /// Values are parsed from the Status query argument by ParseStatusFilter. Their names are
        /// used as the status dropdown values. Any means the status checks in BuildTable all pass.
        /// </summary>
        public enum StatusFilter
        {
            Any,
            Current,
            Drifted,
            NoConfiguration,
            AnyError,
            ExecutionError,
            AgentError,
            Disabled,

        }

        /// <summary>
        /// Per-server data is held in ILookup instances keyed by Server_Id, so a server with no
        /// environments, roles or configurations gets an empty sequence rather than a missing key.
        /// </summary>
        private sealed class ServersPageData
        {
            public int ServerCount { get; private set; }
            public List<Servers_Extended> Servers { get; private set; }
            public SortedList<int,Environments_Extended> Environments { get; private set; }
            public SortedList<int, ServerRoles_Slim> Roles { get; private set; }
            public ILookup<int, Environments_Extended> ServerEnvironments { get; private set; }
            public ILookup<int, ServerRoles_Slim> ServerRoles { get; private set; }
            public ILookup<int, ServerRoleDependencies_Extended> ServerRoleDependencies { get; private set; }

            public ILookup<int, ServerConfigurations_Extended> ServerConfigurations { get; private set; }

            /// <summary>
            /// The search term is matched as a substring of the server name, ignoring case; a null
            /// or empty term keeps every server. The includeInactive flag is passed straight to the
            /// server query.
            /// </summary>
            public static ServersPageData Get(string searchTerm, bool includeInactive)
            {
                // Every query below runs inside this one context, so the lookups describe one load
                // rather than one per control.
                using (var db = new DB.Context())
                {
                    // every environment
                    var environments = db.Environments_GetEnvironments().ToSortedList(e => e.Environment_Id);
                     
                    // all roles
                    var roles = db.ServerRoles_GetServerRolesSlim().ToSortedList(r => r.ServerRole_Id);

                    // deps for all roles
                    var roleDependencies = db.ServerRoles_GetServerRoleDependencies(null).ToLookup(r => r.ServerRole_Id);

                    // Server => Environments
                    var environmentServers = db.EnvironmentServers_GetEnvironmentServers()
                        .ToLookup(s => s.Server_Id, s => environments[s.Environment_Id]);

                    // Server => role server links
                    var serverRoleServers = db.ServerRoles_GetAllServerRoleServers();

                    // Server => (directly) assigned roles
                    var serverRoles = serverRoleServers
                        .ToLookup(s => s.Server_Id, s => roles[s.ServerRole_Id]);

                    // A server is kept only if the user can perform Servers_View in every
                    // environment it is linked to and the search term matches. Later page filters
                    // work on this list only.
                    var servers =
                        db.Servers_GetServers(includeInactive)
                            .Where(
                                s =>
                                    WebUserContext.CanPerformTaskInAllEnvironments(
                                        OtterSecuredTask.Servers_View,
                                        environmentServers[s.Server_Id])
                                    && (string.IsNullOrEmpty(searchTerm) || s.Server_Name.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                    ).ToList();

                    // For each server, the dependencies of its directly assigned roles are
                    // gathered and made distinct. They are then expanded transitively, and any
                    // dependency on a role the server already holds directly is dropped. Example:
                    // the server has role A, A depends on B, and B depends on C. The result holds
                    // the B and C dependencies, and if B is also assigned directly, the entry
                    // pointing at B is removed. The grouping starts from serverRoles, so a server
                    // with no direct roles has no dependencies.
                    var dependencies =
                        serverRoles.SelectMany(s
                            =>
                                s.SelectMany(r => roleDependencies[r.ServerRole_Id])
                                    .Distinct(new ServerRoleDependencyComparer())
                                    .GetAllDependenciesInclusive(
                                        r => roleDependencies[r.ServerRole_Id],
                                        new ServerRoleDependencyComparer())
                                    .Where(
                                        d =>
                                            !s.Any(
                                                r => r.ServerRole_Id == d.DependsOn_ServerRole_Id))
                                    .Select(d => new { s, d }))
                            .ToLookup(dep => dep.s.Key, dep => dep.d);

                    // Configurations are grouped per server. BuildTable uses them only to find
                    // which roles of a drifted server are not Current.
                    var allLatestConfigurations = db.ServerConfigurations_GetAllConfigurations().ToLookup(c => c.Server_Id);

                    return new ServersPageData
                    {
                        Servers = servers,
                        Environments = environments,
                        Roles = roles,
                        ServerEnvironments = environmentServers,
                        ServerRoles = serverRoles,
                        ServerRoleDependencies = dependencies,
                        ServerConfigurations = allLatestConfigurations
                    };
                }
            }

        }

        /// <summary>
        /// These argument names match the SimpleFilter keys in CreateChildControls and the names
        /// used by BuildUrl.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string SearchTerm { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string AgentType { get; set; }
        /// <summary>
        /// Count stays a string so that "all" can be passed through; ParseCount turns it into a
        /// limit.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// Null arguments are passed as null, and Count is never included in the URL. A status is
        /// written as its enum name, which is the first form ParseStatusFilter accepts.
        /// </summary>
        public static string BuildUrl(
            int? environmentId = null,
            int? serverRoleId = null,
            string agentType = null,
            ServersOverviewPage.StatusFilter? status = null,
            string searchTerm = null)
        {
            return HttpArgumentProvider.BuildUrl<ServersOverviewPage>(
                Arg("EnvironmentId", environmentId),
                Arg("ServerRoleId", serverRoleId),
                Arg("Status", status?.ToString()),
                Arg("AgentType",agentType),
                Arg("SearchTerm", searchTerm)
                );
        }

        /// <summary>
        /// The data is reloaded with inactive servers included, and only the table markup is
        /// written, using the current query arguments.
        /// </summary>
        protected override void PartialRender(SlimHtmlTextWriter writer, string data)
        {
            this.BuildTable(ServersPageData.Get(this.SearchTerm, true)).WriteHtml(writer);
        }

        /// <summary>
        /// The snapshot is loaded once here and shared by the dropdowns, the table and the upgrade
        /// check.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.IncludeClientResource(this.GetSideBySideStyleSheetResource());            
            var pageData = ServersPageData.Get(this.SearchTerm, true);

            var searchBox = new SimpleInput();

            // Option values are environment ids as strings. The empty first option leaves
            // EnvironmentId null, so no environment filter is applied.
            var environmentSelect = new Select(
                    new Option("all environments", ""),
                    from e in pageData.Environments.Values.OrderBy(e => e.Environment_Name)
                    select new Option(e.Environment_Name, e.Environment_Id.ToString())
                );
            var roleSelect = new Select(
                new Option("all roles", ""),
                from r in pageData.Roles.Values.OrderBy(r => r.ServerRole_Name)
                select new Option(r.ServerRole_Name, r.ServerRole_Id.ToString())
            );
            // The options use the same FilterableAgentTypeNames strings that BuildTable compares
            // against AgentType.
            var typeSelect = new Select(
                new Option("all types", ""),
                new Option(FilterableAgentTypeNames.LocalAgent),
                new Option(FilterableAgentTypeNames.TcpAgent),
                new Option(FilterableAgentTypeNames.PowerShellAgent),
                new Option(FilterableAgentTypeNames.SshAgent),
                new Option(FilterableAgentTypeNames.Other)
            );

            
            // Values are StatusFilter names. The empty "any status" value makes ParseStatusFilter
            // return Any.
            var statusSelect = new Select(
                new Option("any status", ""),
                new Option("Current", StatusFilter.Current.ToString()),
                new Option("Drifted", StatusFilter.Drifted.ToString()),
                new Option("No configuration", StatusFilter.NoConfiguration.ToString()),
                new Option("Collect/remediate error", StatusFilter.ExecutionError.ToString()),
                new Option("Agent error", StatusFilter.AgentError.ToString()),
                new Option("Any error", StatusFilter.AnyError.ToString()),
                new Option("Disabled", StatusFilter.Disabled.ToString())
            );

            // The "all" option becomes a null limit in ParseCount, so no row cap applies.
            var countSelect = new Select(
                from i in new[] {25, 50, 100, 250, 500, 1000}
                select new Option(i.ToString()),
                new Option("all")
                );

            // The table is built from the same snapshot as the dropdowns.
            var tbl = this.BuildTable(pageData);

            // Each key names the query argument property that the paired control sets.
            this.HeadContent.Add(
                new SimpleFilter(tbl)
                {
                    { "SearchTerm", searchBox },
                    { "ServerRoleId", roleSelect },
                    { "EnvironmentId", environmentSelect },
                    { "Status", statusSelect },
                    { "AgentType", typeSelect },
                    { "Count", countSelect }
                }
            );

            // This stays an empty string when no server needs an upgrade, so ContentContainer can
            // always receive it.
            object agentUpgradeAlert = string.Empty;

            // Agent versions are compared with the version of the assembly that defines AgentType.
            var privobexAgentsVersion = typeof (AgentType).Assembly.GetName().Version;
            // Only servers whose Agent_Version parses and is older than the Privobex.Agents assembly
            // version are offered an upgrade. Null or non-numeric versions are skipped.
            var upgradableAgents = pageData.Servers
                .Where(
                    s =>
                        Version.TryParse(s.Agent_Version, out var agentVersion) && agentVersion < privobexAgentsVersion)
                .Select(s => s.Server_Id)
                .ToArray();

            // This check covers every server in the snapshot, not just the rows left after the
            // table filters. The ids are joined with commas for the upgrade page.
            if (upgradableAgents.Length != 0)
            {
                 agentUpgradeAlert =
                    InfoBox.Info(
                        new P("A new version of the Privobex Agent is available."),
                        new ActionButtonContainer(new OpenModalButtonLink(UpgradeAgentPage.BuildUrl(string.Join(",",upgradableAgents)), "Upgrade Agents")));
            }

            // The Create Server button is shown only when infrastructure sync is off and the user
            // can perform Servers_Manage.
            this.MainContent.Add(
                new Banner(
                    "Servers",
                    new BannerSection("Search name:", new Div(searchBox) {Class = "search-container"}),
                    new BannerSection("Environment:", environmentSelect),
                    new BannerSection("Role:", roleSelect),
                    new BannerSection("Type:", typeSelect),
                    new BannerSection("Status:", statusSelect),
                    new BannerSection("Count:", countSelect)
                ),
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    agentUpgradeAlert,
                    tbl,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateOrUpdateServerPage.BuildUrl(), "Create Server")
                        {
                            Visible =
                                !OtterConfig.InfrastructureSync.Enabled &&
                                WebUserContext.CanPerformTask(OtterSecuredTask.Servers_Manage)
                        }
                    )
                )
            );

        }

        /// <summary>
        /// "all" gives null, meaning no limit, and any value that parses as an integer is used as
        /// is. Otherwise the configured default is used when it is positive, else null. Example:
        /// Count "abc" with a default of 50 gives 50, and with a default of 0 it gives null.
        /// </summary>
        private static int? ParseCount(string count)
        {
            if (count == "all")
                return null;
            
            var result = AH.ParseInt(count);
            if (result.HasValue) return result;

            var defaultCount = OtterConfig.Web.DefaultServersCount;
            if (defaultCount > 0)
                return defaultCount;

            return null;
        }

        /// <summary>
        /// The table is built with five columns, one row per server that passes every filter, taken
        /// in name order.
        /// </summary>
        private StyledTable BuildTable(ServersPageData pageData)
        {
            var tbl = new StyledTable(
                new StyledTableHeaderRow(
                    "Name",
                    "Drift",
                    "Environment",
                    "Roles",
                    new StyledTableHeaderCell()
                )
            )
            {ID = "tblServers" };
            tbl.Classes.Add("servers-list");

            // Delete buttons follow the same rule as Create Server: Servers_Manage permission and
            // infrastructure sync off.
            var canEdit = WebUserContext.CanPerformTask(OtterSecuredTask.Servers_Manage) && !OtterConfig.InfrastructureSync.Enabled;
            var any = false;
            // No limit is mapped to Int32.MaxValue, so the loop never stops early.
            var count = ParseCount(this.Count) ?? Int32.MaxValue;
            foreach (var s in pageData.Servers.OrderBy(s => s.Server_Name))
            {
                Agent rawAgent;
                string agentTypeName;
                RichDescription description;

                // If deserializing the agent XML, casting it to OtterAgent or building its
                // description fails, the catch labels the server "Unknown" and drops its
                // description. A failed cast therefore also replaces a type name that was already
                // set.
                try
                {
                    rawAgent = (Agent)Persistence.DeserializeFromPersistedObjectXml(s.Agent_Configuration);
                    agentTypeName = FilterableAgentTypeNames.GetAgentTypeName(rawAgent);
                    description = ((OtterAgent)rawAgent).GetDescription(s);
                }
                catch
                {
                    agentTypeName = "Unknown";
                    description = null;
                }

                // The type filter compares names ignoring case. Servers labelled "Unknown" show
                // only with no type filter or with AgentType set to "Unknown".
                if (!string.IsNullOrEmpty(this.AgentType) && !string.Equals(agentTypeName, this.AgentType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var environments = pageData.ServerEnvironments[s.Server_Id];

                // When EnvironmentId is set, a server must belong to that environment.
                if (this.EnvironmentId != null && !environments.Any(e => e.Environment_Id == this.EnvironmentId))
                    continue;

                var roles = pageData.ServerRoles[s.Server_Id];
                var dependencies = pageData.ServerRoleDependencies[s.Server_Id];

                // The role filter matches a role that is either assigned directly or inherited
                // through a dependency.
                if (this.ServerRoleId != null && !(roles.Any(r => r.ServerRole_Id == this.ServerRoleId) || dependencies.Any(d => d.DependsOn_ServerRole_Id == this.ServerRoleId)))
                    continue;

                // Drifted role ids are collected only when the server's conflated status is
                // Drifted. They are the roles of configurations that are not Current and were
                // collected for a role.
                var driftedRoles = new HashSet<int>();
                if (s.ServerConfiguration_Status_Code == ServerConflatedStatus.Drifted)
                {
                    foreach (var c in pageData.ServerConfigurations[s.Server_Id])
                    {
                        if (c.ServerConfiguration_Status_Code != ServerConfigurationStatus.Current && c.CollectedFor_ServerRole_Id.HasValue)
                            driftedRoles.Add(c.CollectedFor_ServerRole_Id.Value);
                    }
                }
                // The same Status value is parsed for every server, so each server gets the same
                // filter.
                var statusFilter = ParseStatusFilter(this.Status);
                // AnyError keeps a server when either check below holds: the latest collection run
                // failed or the agent status is Error.
                if (statusFilter == StatusFilter.ExecutionError)
                {
                    // ExecutionError keeps only servers whose latest collection run ended in
                    // Error.
                    if (s.Latest_CollectionRun_Execution_Status != ExecutionStatus.Error)
                        continue;
                }
                if (statusFilter == StatusFilter.AgentError)
                {
                    // AgentError keeps only servers whose status code is Error.
                    if (s.ServerStatus_Code != ServerStatusCode.Error)
                        continue;
                }
                if (statusFilter == StatusFilter.AnyError)
                {
                    if (s.Latest_CollectionRun_Execution_Status != ExecutionStatus.Error && s.ServerStatus_Code != ServerStatusCode.Error)
                        continue;
                }
                // Current requires a conflated status of Current. The next check also rejects the
                // server when the filtered role is among its drifted roles.
                if (statusFilter == StatusFilter.Current)
                {
                    if (s.ServerConfiguration_Status_Code != ServerConflatedStatus.Current)
                        continue;
                    if ((this.ServerRoleId != null && driftedRoles.Contains(this.ServerRoleId.Value)))
                        continue;
                }
                // A server with a conflated status of Drifted is kept. Any other server is kept
                // only when the filtered role is among its drifted roles.
                if (statusFilter == StatusFilter.Drifted)
                {
                    if (s.ServerConfiguration_Status_Code != ServerConflatedStatus.Drifted)
                    {
                        if (this.ServerRoleId == null || !driftedRoles.Contains(this.ServerRoleId.Value))
                            continue;
                    }
                }
                if (statusFilter == StatusFilter.NoConfiguration)
                {
                    // NoConfiguration maps to the Unknown conflated status.
                    if (s.ServerConfiguration_Status_Code != ServerConflatedStatus.Unknown)
                        continue;
                }
                // Disabled keeps only inactive servers. With any other filter, inactive servers
                // stay, because the data is loaded with includeInactive set.
                if (statusFilter == StatusFilter.Disabled && s.Active_Indicator)
                    continue;

                // A match is recorded before the limit check, so the "no servers" row is not added
                // when matches were cut off. Example: with a limit of 2, the first and second
                // matches take count from 2 to 1 and then 1 to 0 and are added. The third finds 0
                // and breaks.
                any = true;
                if (count-- <= 0) break;

                // The name link is wrapped in an error block when the server status is Error. The
                // drift cell gets otherDrift set when a role filter is active and that role is not
                // drifted. Directly assigned roles come before inherited ones, which are shown
                // light.
                tbl.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            (s.ServerStatus_Code == ServerStatusCode.Error
                                ? InfoBlock.Error(new A(ServerDetailsPage.BuildUrl(s.Server_Id), s.Server_Name))
                                : new A(ServerDetailsPage.BuildUrl(s.Server_Id), s.Server_Name)),
                            new Div(new LiteralHtml(description?.ToHtml() ?? string.Empty)){Class = "description"}
                        ),
                        new StyledTableCell(
                            GetDriftInfoBlock(s, this.ServerRoleId != null && !driftedRoles.Contains(this.ServerRoleId.Value)),
                            new Div(GetRoutineExecutionDescription(s)) {Class = "description"}
                        ),
                        new InlineButtonContainer(
                            from e in environments.OrderBy(e => e.Environment_Name)
                            select new EnvironmentButtonLink(e)
                        )
                        {Small = true},
                        new InlineButtonContainer(
                            (from r in roles.OrderBy(r => r.ServerRole_Name)
                            select new ServerRoleButtonLink(r) { Drifted = driftedRoles.Contains(r.ServerRole_Id)})
                            .Concat(
                            from d in dependencies.OrderBy(d => d.DependsOn_ServerRole_Name)
                            select new ServerRoleButtonLink(d) { Light = true, Drifted = driftedRoles.Contains(d.DependsOn_ServerRole_Id) })
                        )
                        {Small = true},
                        new ActionButtonContainer(
                            new SmallDeleteButton(DeleteServerPage.BuildUrl(s.Server_Id)) {Visible = canEdit}
                        )
                    )
                );
            }

            if (!any)
            {
                // The message cell spans all five header columns.
                tbl.Rows.Add(
                    new StyledTableRow(new StyledTableCell("There are no servers that match the specified criteria.")
                    { ColumnSpan = 5 })
                );
            }

            return tbl;
        }

        /// <summary>
        /// A StatusFilter name is tried first; Enum.TryParse without ignoreCase is case-sensitive
        /// and also accepts numeric strings. Then ServerConflatedStatus codes are mapped to their
        /// filters, and anything else gives Any.
        /// </summary>
        private static StatusFilter ParseStatusFilter(string status)
        {
            if (string.IsNullOrEmpty(status))
                return StatusFilter.Any;

            if (Enum.TryParse<StatusFilter>(status, out var value))
                return value;
            
            if (status == ServerConflatedStatus.Current)
                return StatusFilter.Current;
            if (status == ServerConflatedStatus.Drifted)
                return StatusFilter.Drifted;
            if (status == ServerConflatedStatus.Disabled)
                return StatusFilter.Disabled;
            if (status == ServerConflatedStatus.Error)
                return StatusFilter.AnyError;
            if (status == ServerConflatedStatus.Unknown)
                return StatusFilter.NoConfiguration;

            return StatusFilter.Any;
        }

        private static string GetRoutineExecutionDescription(Servers_Extended s)
        {
            // The code is matched ignoring case, and any other code is described as "no
            // monitoring".
            return AH.Switch<string, string>(s.RoutineExecutionType_Code, StringComparer.OrdinalIgnoreCase)
                .Case(ServerRoutineExecutionType.CollectAndExecute, "automatically remediate")
                .Case(ServerRoutineExecutionType.CollectOnly, "report drift")
                .Default("no monitoring")
                .End();
        }

        /// <summary>
        /// A failed latest collection run shows Failure before the conflated status is checked. A
        /// Drifted server with otherDrift set gets the info style instead of the drifted style.
        /// Anything that is not Current, Drifted or Error reads "not collected".
        /// </summary>
        private static ISimpleControl GetDriftInfoBlock(Servers_Extended s, bool otherDrift)
        {
            if (s.Latest_CollectionRun_Execution_Status == ExecutionStatus.Error)
                return InfoBlock.Error("Failure");
            if (s.ServerConfiguration_Status_Code == ServerConflatedStatus.Current)
                return InfoBlock.Success("Current");

            if (s.ServerConfiguration_Status_Code == ServerConflatedStatus.Drifted & otherDrift)
                return InfoBlock.Info("Drifted");
            if (s.ServerConfiguration_Status_Code == ServerConflatedStatus.Drifted)
                return InfoBlock.Drifted("Drifted");
            if (s.ServerConfiguration_Status_Code == ServerConflatedStatus.Error)
                return InfoBlock.Error("Error");
            return new I("not collected");
        }


        /// <summary>
        /// No page-level check is made here. Servers the user may not view are removed when
        /// ServersPageData.Get loads the list.
        /// </summary>
        public void ValidatePrivileges()
        {
            
        }
    }
}
