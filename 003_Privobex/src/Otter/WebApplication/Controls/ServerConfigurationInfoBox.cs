/*
 * Shows a status box for either one server or one server role, built as a Knockout component. It
 * reports how far configuration collection has got, whether the configuration is current or has
 * drifted, and links to follow-up actions. One of the two public constructors picks the entity.
 * GetComponentParameters then passes the client view model a data URL for GetConfigurationBox,
 * with that entity's id in the query string. GetConfigurationBox checks privileges, sorts the
 * state into a box type and a message, and returns optional URLs. Its re-check URL targets
 * CheckConfiguration, which starts a routine configuration run for the same id.
 * LatestCollectionRunLink turns an execution's start time into HTML that is placed inside the
 * message text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed partial class ServerConfigurationInfoBox : SimpleKoComponent
    {
        /// <summary>
        /// Exactly one of server and serverRole is non-null, depending on which public constructor
        /// built the instance; GetComponentParameters uses that to choose the query parameter.
        /// </summary>
        private Servers_Extended server;
        private ServerRoles_Extended serverRole;
        private bool showViewLink;

        /// <summary>
        /// A null server throws here, so a box can never be built without an entity to report on.
        /// </summary>
        public ServerConfigurationInfoBox(Servers_Extended server, bool showViewLink)
            : this()
        {
            this.server = server ?? throw new ArgumentNullException(nameof(server));
            this.showViewLink = showViewLink;
        }
        public ServerConfigurationInfoBox(ServerRoles_Extended serverRole, bool showViewLink)
            : this()
        {
            this.serverRole = serverRole ?? throw new ArgumentNullException(nameof(serverRole));
            this.showViewLink = showViewLink;
        }

        /// <summary>
        /// Both public constructors chain here so the component name given to the base is the same
        /// for servers and roles.
        /// </summary>
        private ServerConfigurationInfoBox()
            : base("server-configuration-infobox")
        {
        }

        /// <summary>
        /// Name of the client-side function that receives the component parameters and builds the
        /// view model.
        /// </summary>
        protected override string GetViewModelFunction => "CreateServerConfigurationInfoBoxViewModel";

        protected override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetAdditionalClientResources()
        {
            // The modal script is loaded along with the component's own resources.
            yield return Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_modal;
        }
        protected override object GetComponentParameters()
        {
            // The query parameter names must match GetConfigurationBox's parameter names. For
            // server 12 the URL ends in "?serverId=12"; the server id wins whenever a server is
            // set.
            var dataUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int?, int?, object>(GetConfigurationBox));
            if (this.server != null)
                dataUrl += "?serverId=" + this.server.Server_Id.ToString();
            else if (this.serverRole != null)
                dataUrl += "?serverRoleId=" + this.serverRole.ServerRole_Id.ToString();

            // The client receives only the data URL and the view-link flag; all status data is
            // fetched later through the URL.
            return new
            {
                dataUrl,
                viewLink = this.showViewLink
            };
        }

        /// <summary>
        /// Answers the component's data request. It fetches the environments of the server or role
        /// and checks Executions_View against them before reading any status. It then fills in the
        /// box type, the message and up to four URLs, and any URL left null is not offered.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static object GetConfigurationBox(int? serverId = null, int? serverRoleId = null)
        {
            using (var db = new Context())
            {
                // The environment list is computed once and reused at the end to decide whether
                // the remediation-job link survives.
                var envIds = db.Environments_GetEnvironmentsForContext(serverId, serverRoleId).Select(e => e.Environment_Id).ToList();
                WebUserContext.ValidatePrivileges(OtterSecuredTask.Executions_View, envIds);

                string latestCollectionRunInfo;
                InfoBoxType infoBoxType;

                // Each URL starts as null and is set only by branches that offer that action.
                string reCheckConfigUrl = null;
                string viewExecutionUrl = null;
                string viewServerConfigUrl = null;
                string createJobUrl = null;

                // Branch order matters: a missing run comes first, then Pending and Executing,
                // then an errored run, and only then the configuration status. A server whose run
                // is Executing therefore shows "being collected" even if its stored status is
                // Drifted.
                if (serverId != null)
                {
                    // First() throws if the lookup returns no extended server row for the id.
                    var server = db.Servers_GetServer(serverId).Servers_Extended.First();
                    if (server.Latest_CollectionRun_Execution_Id == null)
                    {
                        infoBoxType = InfoBoxType.Information;
                        latestCollectionRunInfo = "This server has not had any information collected from it yet.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);
                    }
                    else if (server.Latest_CollectionRun_Execution_RunState == ExecutionRunState.Pending)
                    {
                        infoBoxType = InfoBoxType.Information;
                        latestCollectionRunInfo = "A routine configuration collection for this server is pending...";

                        // The environments are looked up again with the execution id included; the
                        // execution link appears only if the user has Jobs_Manage in every one of
                        // them.
                        var envIds2 = db.Environments_GetEnvironmentsForContext(server.Server_Id, null, server.Latest_CollectionRun_Execution_Id.Value).Select(e => e.Environment_Id).ToList();
                        viewExecutionUrl = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Jobs_Manage, envIds2)
                            ? ExecutionDetailsPage.BuildUrl(server.Latest_CollectionRun_Execution_Id.Value)
                            : null;
                    }
                    else if (server.Latest_CollectionRun_Execution_RunState == ExecutionRunState.Executing)
                    {
                        infoBoxType = InfoBoxType.Information;
                        latestCollectionRunInfo = "Configuration is currently being collected from this server...";

                        var envIds2 = db.Environments_GetEnvironmentsForContext(server.Server_Id, null, server.Latest_CollectionRun_Execution_Id.Value).Select(e => e.Environment_Id).ToList();
                        viewExecutionUrl = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Jobs_Manage, envIds2)
                            ? ExecutionDetailsPage.BuildUrl(server.Latest_CollectionRun_Execution_Id.Value)
                            : null;
                    }
                    else if (server.Latest_CollectionRun_Execution_Status == ExecutionStatus.Error)
                    {
                        infoBoxType = InfoBoxType.Error;
                        latestCollectionRunInfo = "The last routine execution on this server had an error.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);

                        var envIds2 = db.Environments_GetEnvironmentsForContext(server.Server_Id, null, server.Latest_CollectionRun_Execution_Id.Value).Select(e => e.Environment_Id).ToList();
                        viewExecutionUrl = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Jobs_Manage, envIds2)
                            ? ExecutionDetailsPage.BuildUrl(server.Latest_CollectionRun_Execution_Id.Value)
                            : null;
                    }
                    else if (server.ServerConfiguration_Status_Code == ServerConfigurationStatus.Current)
                    {
                        infoBoxType = InfoBoxType.Success;
                        latestCollectionRunInfo = "Configuration is current as of " + new LatestCollectionRunLink(server) + ".";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);
                        viewServerConfigUrl = ServerConfigurationDetailsPage.BuildUrl(server.Server_Id);
                    }
                    else if (server.ServerConfiguration_Status_Code == ServerConfigurationStatus.Drifted)
                    {
                        // Drift shows as Pending when every drifted item already awaits
                        // remediation, and as Warning otherwise.
                        infoBoxType = server.AllDriftPendingRemediation_Indicator ? InfoBoxType.Pending : InfoBoxType.Warning;
                        latestCollectionRunInfo = "Configuration has drifted as of " + new LatestCollectionRunLink(server) + ".";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);

                        createJobUrl = CreateRemediatingJobPage.BuildUrl(server.Server_Id, null);
                        viewServerConfigUrl = ServerConfigurationDetailsPage.BuildUrl(server.Server_Id);
                    }
                    else
                    {
                        // Reached when no run-state or status branch matched; no action URLs are
                        // offered.
                        infoBoxType = InfoBoxType.Information;
                        latestCollectionRunInfo = "The server does not have any configuration.";
                    }

                    // CheckConfiguration reads the id from this query string, so the id is
                    // appended only when a re-check link was produced.
                    if (reCheckConfigUrl != null)
                        reCheckConfigUrl += "?serverId=" + server.Server_Id.ToString();
                }
                else if (serverRoleId != null)
                {
                    // Roles use aggregate codes across their servers; there are no Pending or
                    // Executing branches here, only an aggregate error check before the
                    // configuration status.
                    var serverRole = db.ServerRoles_GetServerRole(serverRoleId);
                    if (serverRole.Aggregate_Latest_CollectionRun_ExecutionStatus_Code == ExecutionStatus.Error)
                    {
                        infoBoxType = InfoBoxType.Error;
                        latestCollectionRunInfo = "The last routine execution for a server with this role had an error.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);

                        // A role has no single execution, so this links to the servers overview
                        // filtered to this role's servers whose execution had an error.
                        viewExecutionUrl = ServersOverviewPage.BuildUrl(serverRoleId: serverRole.ServerRole_Id, status: ServersOverviewPage.StatusFilter.ExecutionError);
                    }
                    else if (serverRole.Aggregate_ServerConfiguration_Status_Code == ServerConfigurationStatus.Current)
                    {
                        infoBoxType = InfoBoxType.Success;
                        latestCollectionRunInfo = "Role configuration is current.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);
                        viewServerConfigUrl = ServerRoleConfigurationDetailsPage.BuildUrl(serverRole.ServerRole_Id);
                    }
                    else if (serverRole.Aggregate_ServerConfiguration_Status_Code == ServerConfigurationStatus.Drifted)
                    {
                        infoBoxType = serverRole.AllDriftPendingRemediation_Indicator ? InfoBoxType.Pending : InfoBoxType.Warning;
                        latestCollectionRunInfo = "Role configuration has drifted.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);
                        
                        createJobUrl = CreateRemediatingJobPage.BuildUrl(null, serverRole.ServerRole_Id);
                        viewServerConfigUrl = ServerRoleConfigurationDetailsPage.BuildUrl(serverRole.ServerRole_Id);
                    }
                    else if (serverRole.Aggregate_ServerConfiguration_Status_Code == ServerConfigurationStatus.Unknown)
                    {
                        // An Unknown role still offers a remediation job and the details page,
                        // alongside guidance in the message.
                        infoBoxType = InfoBoxType.Warning;
                        latestCollectionRunInfo = "The role configuration is unknown. Ensure that the role has a configuration plan, and is assigned to at least one server.";
                        reCheckConfigUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(CheckConfiguration);

                        createJobUrl = CreateRemediatingJobPage.BuildUrl(null, serverRole.ServerRole_Id);
                        viewServerConfigUrl = ServerRoleConfigurationDetailsPage.BuildUrl(serverRole.ServerRole_Id);
                    }
                    else
                    {
                        infoBoxType = InfoBoxType.Information;
                        latestCollectionRunInfo = "The role does not have any configuration.";
                    }

                    if (reCheckConfigUrl != null)
                        reCheckConfigUrl += "?serverRoleId=" + serverRole.ServerRole_Id.ToString();
                }
                else
                {
                    // A request with neither id set is rejected with HTTP 400 after the privilege
                    // check has already passed.
                    throw new HttpException(400, "Invalid arguments.");
                }

                // filter create job link
                if (!WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.ConfigurationPlans_Manage, envIds))
                    createJobUrl = null;

                // The type is sent as the lower-cased enum name, so InfoBoxType.Warning becomes
                // "warning".
                return new
                {
                    type = infoBoxType.ToString().ToLowerInvariant(),
                    message = latestCollectionRunInfo,
                    reCheckUrl = reCheckConfigUrl,
                    executionUrl = viewExecutionUrl,
                    viewUrl = viewServerConfigUrl,
                    createJobUrl = createJobUrl
                };
            }
        }

        [AjaxMethod]
        private static void CheckConfiguration(HttpContext context)
        {
            // Both ids are read from the query string, although a re-check URL built above carries
            // only one of them.
            var serverId = AH.ParseInt(context.Request.QueryString["serverId"]);
            var serverRoleId = AH.ParseInt(context.Request.QueryString["serverRoleId"]);
            OtterService.RunRoutineConfigurationTimedExecuter(serverId, serverRoleId);
        }

        private sealed partial class LatestCollectionRunLink : Privobex.Web.Controls.SimpleHtml.Span
        {
            /// <summary>
            /// Renders the run's start time as relative text. It is a link to the execution details
            /// only when the user has Jobs_Manage in all environments tied to that execution;
            /// otherwise it is plain text.
            /// </summary>
            public LatestCollectionRunLink(int executionId, DateTime? executionStartDate, int? serverId = null, int? serverRoleId = null)
            {
                var envIds = new Otter.Data.DB.Context(false).Environments_GetEnvironmentsForContext(serverId, serverRoleId, executionId).Select(e => e.Environment_Id).ToList();
                var linkEnabled = WebUserContext.CanPerformTaskInAllEnvironments(OtterSecuredTask.Jobs_Manage, envIds);
                var displayText = WUtil.FormatUtcDateTime(executionStartDate, DateTimeFormat.Relative);
                var url = ExecutionDetailsPage.BuildUrl(executionId);
                if (linkEnabled)
                {
                    this.Controls.Add(new A(url, displayText));
                }
                else
                {
                    this.InnerText = displayText;
                }
            }

            /// <summary>
            /// Rendering to a string lets the control be concatenated into the message text, so the
            /// message carries HTML markup. Formatting is disabled so the markup stays compact.
            /// </summary>
            public override string ToString()
            {
                using (var sout = new StringWriter())
                {
                    using (var writer = new SlimHtmlTextWriter(sout) { DisableFormatting = true })
                    {
                        this.WriteHtml(writer);
                    }
                    return sout.ToString();
                }
            }
        }
    }
}
