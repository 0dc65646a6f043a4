/*
 * Builds the details page for one managed server: it deserializes the server's stored agent and
 * server-information XML, picks an edit page by agent type, and renders a details table, an
 * assigned-roles table and a configuration-status box. The roles table, the status box and the
 * onboarding block are registered for partial rendering, so modal links and action buttons can
 * refresh them in place. Two AJAX methods act on the server: UnassignRole rewrites the server's
 * role list without one role and then triggers the routine configuration runner, and
 * CheckConfiguration only triggers that runner. The ConfigurationDriftSupported license flag
 * changes both the roles table layout and what the status box shows.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Licensing;
using Privobex.Otter.Servers;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Controls.Variables;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Onboarding;
using Privobex.Otter.WebApplication.Pages.Servers.Editing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    /// <summary>
    /// Page for a single managed server; the ManageAgents task is required to open it at all, while
    /// finer permissions (UserCanManageServers, UserCanRemediateServer) hide individual links and
    /// buttons; unassigning a role also checks Servers_Manage on the server's environments.
    /// </summary>
    [PageTitle("Server Details")]
    [CanonicalUrl("/servers/details")]
    [SecuredTaskRequired(OtterSecuredTask.Servers_View)]
    internal sealed class ServerDetailsPage : ServerPageBase
    {
        /// <summary>
        /// Builds this page's URL with the server name passed as the ServerName argument.
        /// </summary>
        public static string BuildUrl(string serverName) => HttpArgumentProvider.BuildUrl<ServerDetailsPage>(Arg("ServerName", serverName));

        protected override void CreateChildControls()
        {
            // serverContext carries the related lists (environments and role assignments), while
            // server is the single extended server row; both come from the base class.
            var serverContext = this.ServerInfo;
            var server = this.Server;
            OtterAgent? agent = null;
            // The agent stays null when no agent XML is stored; the switch below then picks the
            // default case, and the agent type row shows "not configured".
            if (!string.IsNullOrEmpty(server.Agent_Configuration))
                agent = Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration);

            // serverOS can end up null if deserialization returns null, because of the ?.
            // operator; the table row falls back to "unknown" through CoalesceString either way.
            var serverOS = string.Empty;
            if (!string.IsNullOrWhiteSpace(server.ServerInformation_Configuration))
                serverOS = Persistence.DeserializeFromPersistedObjectXml<ServerInformation>(server.ServerInformation_Configuration, false)?.OperatingSystem;

            // Only a local agent can be in demo mode; this flag drives the "demo/fake server"
            // label and the demo remote log-in link.
            bool isDemoGetFake = agent is LocalAgent local && local.DemoMode;

            // Type patterns are tested in order, and the first match wins; a null agent, or any
            // type not listed here, sends the edit link to the agent type selection page.
            string editUrl;
            switch (agent)
            {
                case TcpAgent:
                    editUrl = EditPrivobexPushAgentPage.BuildUrl(server.Server_Id);
                    break;
                case PullTcpAgent:
                    editUrl = EditPrivobexPullAgentPage.BuildUrl(server.Server_Id);
                    break;
                case PowerShellAgent:
                    editUrl = EditPowerShellAgentPage.BuildUrl(server.Server_Id);
                    break;
                case SshAgent:
                    editUrl = EditSshAgentPage.BuildUrl(server.Server_Id);
                    break;
                case LocalAgent:
                    editUrl = EditLocalAgentPage.BuildUrl(server.Server_Id);
                    break;
                default:
                    editUrl = SelectAgentTypePage.BuildUrl(server.Server_Id);
                    break;
            }

            InfoBlock agentStatus;
            // A disabled server shows "Disabled" whatever agent status code is stored.
            if (server.Active_Indicator == YNIndicator.No)
            {
                agentStatus = InfoBlock.Unknown("Disabled");
            }
            else
            {
                // Maps the stored status code to a badge: "R" gives Ready, "E" gives Error and "P"
                // gives Updating; any other value, null included, shows Unknown.
                agentStatus = server.AgentStatus_Code switch
                {
                    "R" => new InfoBlock("Ready") { BlockType = InfoBlockType.Success, Solid = false },
                    "E" => InfoBlock.Error("Error"),
                    "P" => new InfoBlock("Updating") { BlockType = InfoBlockType.Info, Solid = false },
                    _ => InfoBlock.Unknown("Unknown")
                };
            }

            // Each row hides itself through Visible: agent type and status are hidden for local
            // agents, encryption is shown only for TcpAgent, and configuration drift only when the
            // license supports it. Encryption shows AES when a key is set, otherwise SSL when
            // SslRequired is true, otherwise None; for example, a TcpAgent with no key and
            // SslRequired true shows "SSL". The environment row lists one button per environment
            // and shows "none" when the list is empty.
            var infoTable = new AhTable(
                new AhTableRow
                {
                    "Name:",
                    new AhTableCell
                    {
                        server.Server_Name,
                        new I(" (" + (isDemoGetFake ? "demo/fake server" : "local server") + ")") { Visible = agent is LocalAgent }
                    }
                },
                new AhTableRow("Operating system:", AH.CoalesceString(serverOS, "unknown")),
                new AhTableRow("Agent type:", new AhTableCell(agent?.GetDescription(server) ?? new RichDescription("not configured"))) { Visible = agent is not LocalAgent },
                new AhTableRow("Encryption:", (agent as TcpAgent)?.EncryptionKey != null ? "AES" : ((agent as TcpAgent)?.SslRequired ?? false) ? "SSL" : "None") { Visible = agent is TcpAgent },
                new AhTableRow("Agent status:", agentStatus) { Visible = agent is not LocalAgent },
                new AhTableRow("Environment:", new InlineButtonContainer(serverContext.Environments_Slim.Select(e => new EnvironmentButtonLink(e)), new I("none") { Visible = serverContext.Environments_Slim.Count == 0 }) { Small = true }),
                new AhTableRow("Configuration drift:", new AhTableCell(ServerRoutineConfigurationUsage.GetName(server.RoutineConfigurationUsage_Code), " (", new ModalHyperLink(EditConfigurationDriftPage.BuildUrl(this.Server.Server_Id), "change"), ")")) { Visible = LicensingInformation.ConfigurationDriftSupported }
            );

            // The demo log-in link and its separator appear only for demo servers. The edit link
            // needs manage rights and is hidden while infrastructure sync is enabled.
            TitledContainer detailsPanel = new(
                new TitledContainerHeading("Details",
                    new A(AhTermPage.BuildUrl(server.Server_Name), "demo remote log-in") { Target = server.Server_Name, Visible = isDemoGetFake }.ToPopUpLink(false),
                    new Span(" | ") { Visible = isDemoGetFake },
                    new A(editUrl, "edit") { Visible = UserCanManageServers && !OtterConfig.InfrastructureSync.Enabled }.ToModalLink(infoTable)
                ),
                infoTable
            );

            // Both layouts use the same ID, "tblServerRoles", so the same element is refreshed
            // whichever layout the license selects.
            AhTable rolesTable;
            if (LicensingInformation.ConfigurationDriftSupported)
            {
                rolesTable = new AhTable(
                    new AhTableHeaderRow("Name", "Status (this server)", "Status (all servers)", ""),
                    [])
                {
                    ID = "tblServerRoles",
                };

                foreach (var sr in serverContext.ServerRoleServers_Extended)
                {
                    // serverStatus reflects this role on this server only; roleStatus is built
                    // from the role's own configuration state code and covers all servers.
                    var serverStatus = new ConflatedStatus(sr);
                    var roleStatus = ConflatedStatus.FromConfigurationState(sr.Role_ConfigurationState_Code);
                    // Row cells: a disabled server shows "Disabled" instead of its drift status.
                    // The remediate icon appears only when drift usage is "M", this assignment has
                    // drifted and the user may remediate. The delete button calls UnassignRole
                    // over AJAX with the server and role ids and refreshes rolesTable when it
                    // closes.
                    rolesTable.AddRow(
                        new AhTableRow(
                            new InlineButtonContainer(new ServerRoleButtonLink(sr)) { Small = true },
                            (this.Server?.Active_Indicator == YNIndicator.No) ? InfoBlock.Unknown("Disabled") : serverStatus.CreateInfoBlock(),
                            roleStatus.CreateInfoBlock(),
                            new AhTableCell(new ModalHyperLink(CreateRemediatingJobPage.BuildUrl(server.Server_Id, sr.ServerRole_Id), "") { Visible = (server.RoutineConfigurationUsage_Code == "M" && serverStatus.IsDrifted && this.UserCanRemediateServer), Class = "icon run", Title = "Remediate drift..." }, new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, int>(UnassignRole, server.Server_Id, sr.ServerRole_Id)) { UpdateOnClose = rolesTable, Visible = this.UserCanManageServers })
                        )
                    );
                }
            }
            else
            {
                // Without drift support, each row holds only the role name and the unassign
                // button, with the same visibility rule as above.
                rolesTable = new AhTable(
                    new AhTableHeaderRow("Name", ""),
                    [])
                {
                    ID = "tblServerRoles",
                };

                foreach (var sr in serverContext.ServerRoleServers_Extended)
                {
                    rolesTable.AddRow(
                        new AhTableRow(
                            new InlineButtonContainer(new ServerRoleButtonLink(sr)) { Small = true },
                            new AhTableCell(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int, int>(UnassignRole, server.Server_Id, sr.ServerRole_Id)) { UpdateOnClose = rolesTable, Visible = this.UserCanManageServers })
                        )
                    );
                }
            }
            // The onboarding controls are wrapped in a Div so they can be registered for partial
            // rendering below.
            var onboarding = new Div(new OnboardingUtil(this).CreateOnboardingControls());
            // One status panel instance is used both in the head registrations and in the main
            // content, so a refresh targets the element that is actually on the page.
            var serverStatusPanel = new ServerConfigurationStatus(server, this.UserCanRemediateServer);

            // Registers the status panel, roles table and onboarding block for partial
            // re-rendering, and adds the refresh script for the status panel, which acts on the
            // data-ahrefresh-interval attribute set in some branches below.
            AhControls.Add(
                this.HeadContent,
                new PartialRenderSetRegistration(serverStatusPanel, rolesTable, onboarding),
                new AjaxRefreshElementScript(serverStatusPanel)
            );

            // Main content order: onboarding, tabs, a Linux-only warning for PowerShell agents,
            // the status panel, the sync warning, details beside the variable summary, then
            // assigned roles. The assign link refreshes rolesTable when its modal closes.
            AhControls.Add
            (
                this.MainContent,
                new OtterBanner(server.Server_Name) { { "Servers", ListServersPage.BuildUrl() } },
                new ContentContainer(
                    onboarding,
                    new ServerTabs(this),
                    new InfoBox(InfoBoxType.Error, new P("PowerShell Agents are not supported when running on Linux due to restrictions in Microsoft's PowerShellCore.SDK.  ", "Please use an Privobex Agent or an SSH server instead.")) { Visible = (agent is PowerShellAgent) && OperatingSystem.IsLinux() },
                    serverStatusPanel,
                    new InfrastructureSyncWarningBox(),
                    new TwoColumnContainer(detailsPanel, new VariableSummary(new OtterContext(null, server.Server_Id, null, null))),
                    new TitledContainer
                    (
                        new TitledContainerHeading
                        (
                            "Assigned Server Roles",
                            new ModalHyperLink(AssignServerRolesPage.BuildUrl(server.Server_Id), "assign roles") { Visible = this.UserCanManageServers && !OtterConfig.InfrastructureSync.Enabled, UpdateOnClose = rolesTable }
                        ),
                        rolesTable
                    )
                )
            );
        }

        /// <summary>
        /// Reloads the server from the database rather than using page state, and returns without
        /// doing anything if the server no longer exists. The permission check passes if the
        /// current user may manage servers in at least one of the server's environments; otherwise
        /// it throws.
        /// </summary>
        [AjaxMethod]
        private static async Task UnassignRole(int serverId, int serverRoleId)
        {
            var serverInfo = DB.Servers_GetServer(serverId, null);
            var server = serverInfo.Servers_Extended.FirstOrDefault();
            if (server == null)
                return;
            if (!WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Servers_Manage, serverInfo.Environments_Slim.Select(e => e.Environment_Id)))
                throw new SecuredTaskDeniedException(OtterSecuredTask.Servers_Manage, WebUserContext.UserInfo.Name);

            // Keeps every assigned role except the one being removed; an id that isn't assigned
            // leaves the list unchanged. For example, roles 3, 5 and 8 with 5 removed become "3,8"
            // once string.Join enumerates the query.
            var remainingRoleIds = serverInfo.ServerRoleServers_Extended
                .Where(r => r.ServerRole_Id != serverRoleId)
                .Select(r => r.ServerRole_Id);

            DB.Executions_SetLatestOnServers(serverId.ToString(), null, null);
            // Saves the server with its existing name, drift usage code and agent configuration,
            // and passes the new comma-separated role id list.
            DB.Servers_CreateOrUpdateServer(server.Server_Name, server.RoutineConfigurationUsage_Code, string.Join(",", remainingRoleIds), null, server.Agent_Configuration, null, null, server.Server_Id);
            // Runs only after the update, so the configuration runner sees the reduced role list.
            await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(server.Server_Id, null, null);
        }

        /// <summary>
        /// Adds the stylesheet that belongs to this page.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("~/pages/servers/serverdetailspage.cs.css"));

        /// <summary>
        /// A Div whose content is chosen once, in the constructor, from the server row. It stays
        /// empty when drift usage is "N".
        /// </summary>
        private sealed class ServerConfigurationStatus : Div
        {
            public ServerConfigurationStatus(Servers_Extended server, bool canRemediateDrift)
            {
                if (server.RoutineConfigurationUsage_Code == "N")
                    return;

                // When the license lacks drift support but the server still has a drift setting,
                // the box offers only a button that resets the setting to "N".
                if (!LicensingInformation.ConfigurationDriftSupported)
                {
                    this.Controls.Add(
                        InfoBox.Warning(
                            "This server is configured to ", new B(ServerRoutineConfigurationUsage.GetName(server.RoutineConfigurationUsage_Code)), " but Otter Basic does not support that.",
                            new ActionButtonContainer(
                                new PostBackButtonLink(
                                    "Change Setting",
                                    () =>
                                    {
                                        // Writes the usage code "N" for this server id, keeping
                                        // its name; the other arguments are passed as null.
                                        DB.Servers_CreateOrUpdateServer(server.Server_Name, "N", null, null, null, null, null, server.Server_Id);
                                        // Redirecting to the current path and query reloads the
                                        // page, so the box is rebuilt, and with "N" it renders
                                        // empty.
                                        this.Page.Context.Response.Redirect(this.Page.Context.Request.Url.PathAndQuery);
                                    }
                                )
                            )
                        )
                    );
                    return;
                }

                // Exactly one branch below fills the message and sets the box type, and order
                // decides precedence: no roles, no collection yet, remediation running, collection
                // running or pending, remediation error, collection error, configuration current,
                // pending remediation, and otherwise drifted. For example, a running remediation
                // is reported even if the last collection had an error.
                var message = new P();
                var actions = new ActionButtonContainer();

                var infoBox = new InfoBox(message, actions);
                this.Controls.Add(infoBox);

                // msgHasError only decides whether the Check Configuration button is added; the
                // "current" and "drifted" branches set it too.
                bool msgHasError = false;
                bool showRemediateButton = false;
                if (!server.HasRoles_Indicator)
                {
                    infoBox.BoxType = InfoBoxType.Warning;
                    message.Controls.Add(
                        "This server is configured to ",
                        new B(ServerRoutineConfigurationUsage.GetName(server.RoutineConfigurationUsage_Code)),
                        " but it has not been assigned any server roles with OtterScript Configurations."
                    );
                    // The Assign Roles modal refreshes infoBox when it closes, so the message
                    // updates once roles are assigned.
                    actions.Controls.Add(new OpenModalButtonLink(AssignServerRolesPage.BuildUrl(server.Server_Id), "Assign Roles") { UpdateOnClose = infoBox });
                }
                else if (server.LatestCollection_Execution_Id == null)
                {
                    infoBox.BoxType = InfoBoxType.Information;
                    message.InnerText = "This server has not had any information collected from it yet.";
                    msgHasError = true;
                }
                else if (server.LatestRemediation_ExecutionRunState_Code == "X")
                {
                    infoBox.BoxType = InfoBoxType.Information;
                    // Requests a refresh every 1000 milliseconds while the remediation runs; only
                    // the two running-execution branches set this attribute.
                    infoBox.Attributes["data-ahrefresh-interval"] = "1000";
                    message.Controls.Add(
                        new InfoBlock("Configuration is currently ", new A(ExecutionDetailsPage.BuildUrl(server.LatestRemediation_Execution_Id.Value), "being remediated"), " from this server.")
                        {
                            Solid = false,
                            BlockType = InfoBlockType.Progress
                        }
                    );
                }
                else if (server.LatestCollection_ExecutionRunState_Code == "X" || server.LatestCollection_ExecutionRunState_Code == "P")
                {
                    infoBox.BoxType = InfoBoxType.Information;
                    // Same 1000-millisecond refresh while a collection is running or pending.
                    infoBox.Attributes["data-ahrefresh-interval"] = "1000";
                    message.Controls.Add(
                        new InfoBlock("Configuration is currently ", new A(ExecutionDetailsPage.BuildUrl(server.LatestCollection_Execution_Id.Value), "being collected"), " from this server.")
                        {
                            Solid = false,
                            BlockType = InfoBlockType.Progress
                        }
                    );
                }
                else if (server.LatestRemediation_ExecutionStatus_Code == "E")
                {
                    infoBox.BoxType = InfoBoxType.Error;
                    message.Controls.Add("The latest configuration remediation ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestRemediation_Execution_Id.Value), "had an error"),
                        "."
                    );
                    msgHasError = true;
                    // A failed remediation also offers Remediate Drift, subject to the user's
                    // permission check at the end.
                    showRemediateButton = true;
                }
                else if (server.LatestCollection_ExecutionStatus_Code == "E")
                {
                    infoBox.BoxType = InfoBoxType.Error;
                    message.Controls.Add("The latest configuration collection ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestCollection_Execution_Id.Value), "had an error"),
                        "."
                    );
                    msgHasError = true;
                }
                else if (server.ConfigurationState_Code == "C")
                {
                    infoBox.BoxType = InfoBoxType.Success;
                    message.Controls.Add("Configuration is current as of ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestCollection_Execution_Id.Value), WUtil.FormatUtcDateTime(server.LatestCollection_Start_Date)),
                        "."
                    );
                    // Adds a remediation note only when a remediation exists and it is not the
                    // same execution as the latest collection.
                    if (server.LatestRemediation_Execution_Id != null && server.LatestRemediation_Execution_Id != server.LatestCollection_Execution_Id)
                    {
                        message.Controls.Add(" . This server was last remediated on ",
                            new A(ExecutionDetailsPage.BuildUrl(server.LatestRemediation_Execution_Id.Value), WUtil.FormatUtcDateTime(server.LatestCollection_Start_Date)),
                            "."
                        );
                    }
                    msgHasError = true;
                }
                else if (server.PendingRemediation_Indicator == YNIndicator.Yes)
                {
                    // Drift that already has a remediation pending gets a plain-text box, and the
                    // Remediate Drift button is not offered.
                    infoBox.BoxType = InfoBoxType.PlainText;
                    message.Controls.Add(
                        "Configuration has drifted as of ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestCollection_Execution_Id.Value), WUtil.FormatUtcDateTime(server.LatestCollection_Start_Date)),
                        ", but is ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestRemediation_Execution_Id.Value), "pending remediation"),
                        "."
                    );
                    msgHasError = true;
                }
                else
                {
                    infoBox.BoxType = InfoBoxType.Warning;
                    message.Controls.Add("Configuration has drifted as of ",
                        new A(ExecutionDetailsPage.BuildUrl(server.LatestCollection_Execution_Id.Value), WUtil.FormatUtcDateTime(server.LatestCollection_Start_Date)),
                        "."
                    );
                    msgHasError = true;
                    // The Remediate Drift button is offered for drift only when the usage code is
                    // "M".
                    showRemediateButton = (server.RoutineConfigurationUsage_Code == "M");
                }

                if (msgHasError)
                {
                    actions.Controls.Add(new ActionButtonLink(ActionHandlerDirective.CreateAsync<int>(CheckConfiguration, server.Server_Id), "Check Configuration") { UpdateOnClose = infoBox });
                }
                // The button needs both the branch's request and the caller-supplied permission
                // flag; canRemediateDrift comes from the page's UserCanRemediateServer.
                if (showRemediateButton && canRemediateDrift)
                {
                    actions.Controls.Add(new OpenModalButtonLink(CreateRemediatingJobPage.BuildUrl(server.Server_Id), "Remediate Drift"));
                }
            }

            /// <summary>
            /// Triggers the routine configuration runner for the given server id. The button that
            /// calls it refreshes the status box when it closes.
            /// </summary>
            [AjaxMethod]
            private static async Task CheckConfiguration(int serverId)
            {
                await OtterServiceMessenger.TriggerRoutineConfigurationRunnerAsync(serverId);
            }
        }
    }
}
