/*
 * Builds the administration overview page: a left column of link blocks that check permissions,
 * and a right column with recent notifications, a service status panel and a cluster health
 * summary, all below a license warning shown when the key is expired or invalid.
 * CreateChildControlsAsync assembles everything in one pass, calling helper builders that each
 * return a self-contained control. Permissions are checked per link or per block through
 * WebUserContext rather than for the page as a whole. The cluster summary combines node rows from
 * the database with configuration flags, and the service panel asks the messenger for status only
 * when that call can reach the service.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.AgentListener;
using Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.Otter.WebApplication.Pages.Administration.Database;
using Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Otter.WebApplication.Pages.Administration.Extensions;
using Privobex.Otter.WebApplication.Pages.Administration.Infrastructure;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Otter.WebApplication.Pages.Administration.WebServer;
using Privobex.Otter.WebApplication.Pages.Credentials;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Notifications;
using Privobex.Otter.WebApplication.Pages.Onboarding;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Otter.WebApplication.Pages.Reference;
using Privobex.Otter.WebApplication.Pages.SecureResources;
using Privobex.Otter.WebApplication.Pages.Variables;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration
{
    [Privobex.Licensing.LicenseNotRequired]
    [PageTitle("Administration Overview")]
    [CanonicalUrl("/administration")]
    internal sealed partial class AdministrationOverviewPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Other pages use this to link here; the URL comes from HttpArgumentProvider for this page
        /// type, and no arguments are added.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AdministrationOverviewPage>();

        /// <summary>
        /// The body is empty, so no page-level privilege check is made here; the links and blocks
        /// below check permissions themselves and disable or hide what the user may not use.
        /// </summary>
        public void ValidatePrivileges()
        {
        }

        /// <summary>
        /// Loads the page's own stylesheet, which styles the classes used below such as left,
        /// right, admin-overview and service-status.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new StylesheetResource("/pages/administration/administrationoverviewpage.cs.css"));
        }

        /// <summary>
        /// Always returns a control, visible or not, so the layout call can add it without a null
        /// check.
        /// </summary>
        private ISimpleControl CreateLicensingWarningsControl()
        {
            // The warning box starts empty and hidden; it becomes visible only when a branch below
            // fills it.
            var warningsControl = InfoBox.Warning(
            ).ApplySettings(i => i.Visible = false);

            // The expired check comes first, so an expired key gets the renewal text with the
            // trial-key pointer even if the key would also count as invalid; only a non-expired
            // invalid key reaches the second branch.
            if (LicensingInformation.Current.IsLicenseKeyExpired)
            {
                warningsControl.Controls.Add(
                    new H2("Your license has expired!"),
                    new P(
                        "A valid license key is required to use Otter.  See our guide on ",
                        PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"),
                        " for assistance with renewing your license.  If this is an emergency, please generate a trial key at ",
                        new A("my.vendor.example").ApplySettings(a => a.Href = "https://my.vendor.example/?utm_source=otter&utm_medium=product&utm_campaign=otter2023"),
                        " and contact Privobex support with any questions."
                    )
                );

                warningsControl.Visible = true;
            }
            else if (!LicensingInformation.Current.IsValid)
            {
                warningsControl.Controls.Add(
                    new H2("Your license is invalid"),
                    new P(
                        "A valid license key is required to use Otter.  See our guide on ",
                        PrivobexDotComLinks.LicenseSelfServiceKb1810("self-service licensing and renewals"),
                        " for assistance with creating your license."
                    )
                );

                warningsControl.Visible = true;
            }

            return warningsControl;
        }

        /// <summary>
        /// Lays out two columns: permission-filtered link blocks on the left and status panels on
        /// the right. The service panel is the only awaited part, since it may query the running
        /// service.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            // Links with a null task (Executions and the reference pages) are always active; every
            // other link is disabled unless the user may perform its task.
            AhControls.Add(
                this.MainContent,
                new Banner("Administration Overview"),
                new ContentContainer(
                    CreateLicensingWarningsControl(),
                    new Div(
                        new Div(
                            new AdminBlock("Security & Authentication",
                                new AdminBlockLink("Manage Security", ManageUserDirectoriesPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("API Keys & Access Logs", ApiKeysOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Secure Credentials", ListSecureCredentialsPage.BuildUrl(), OtterSecuredTask.Credentials_Manage)),
                            new AdminBlock("Global & Shared Components",
                                new AdminBlockLink("Secure Resource", ListSecureResourcesPage.BuildUrl(), OtterSecuredTask.Credentials_Manage),
                                new AdminBlockLink("Configuration Variables", SystemVariablesPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Raft Repositories", ListRaftsPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter)),
                            this.CreateHighAvailabilityContainer(),
                            new AdminBlock("Infrastructure & Servers",
                                new AdminBlockLink("Import Configuration", ImportInfrastructurePage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true),
                                new AdminBlockLink("Export Configuration", ExportInfrastructurePage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true),
                                new AdminBlockLink("Automatic Sync Settings", InfrastructureSyncSettingsPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true),
                                new AdminBlockLink("Agent Listener Dashboard", AgentListenerDashboard.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter)),
                            new AdminBlock("Software Configuration",
                                new AdminBlockLink("License Key & Activation", LicensingOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Database Overview", DatabaseOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Otter Updates", UpdatesOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true)
                            ),
                            new AdminBlock("Software System & Configuration",
                                new AdminBlockLink("HTTP/S & Certificate Settings", HttpSettingsPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Proxy Configuration", ProxyConfigurationPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true),
                                new AdminBlockLink("SMTP Settings", SmtpConfigurationPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter, modal: true),
                                new AdminBlockLink("Extensions (Plug-ins)", ExtensionsOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Onboarding & Demo Features", OnboardingOverviewPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                new AdminBlockLink("Advanced Settings", AllSettingsPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter)
                            )
                        ) { Class = "left" },
                        new Div(
                            new NotificationsBlock() { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter, environmentId: null) },
                            await this.CreateServiceContainerAsync(),
                            this.CreateClusterContainer(),
                            new TwoColumnContainer(
                                new AdminBlock("Additional Logs & Events",
                                    new AdminBlockLink("Diagnostic Center", DiagnosticCenterPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter),
                                    new AdminBlockLink("Executions", ExecutionsOverviewPage.BuildUrl(), null),
                                    new AdminBlockLink("API Keys Access Logs", ApiKeyLogsPage.BuildUrl(), OtterSecuredTask.Admin_ConfigureOtter)),
                                new AdminBlock("Reference Documentation",
                                    new AdminBlockLink("Operations", OperationsListingPage.BuildUrl(), null),
                                    new AdminBlockLink("Functions", FunctionsListingPage.BuildUrl(), null),
                                    new AdminBlockLink("Native API", ApiReferencePage.BuildUrl(), null)
                                )
                            )
                        ) { Class = "right" }
                    ) { Class = "admin-overview" }
                )
            );
        }

        /// <summary>
        /// The whole block is hidden from users without the configure task, so these modal links
        /// need no check of their own. The true and false arguments pick which of the two settings
        /// the shared page opens with.
        /// </summary>
        private ISimpleControl CreateHighAvailabilityContainer()
        {
            return new AdminBlock("Enterprise Features",
                new Li(new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(true), "High Availability Mode")),
                new Li(new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(false), "Load Balancing Configuration"))
            ) { Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter, null) };
        }

        /// <summary>
        /// Wrapped in a plain page control so each branch below can add its own markup and the
        /// caller receives one control either way.
        /// </summary>
        private async Task<ISimpleControl> CreateServiceContainerAsync()
        {
            var serviceContainer = new SimplePageControl();

            if (!OtterConfig.Service.HighAvailabilityMode && !OtterConfig.Web.LoadBalancingMode || OtterConfig.Service.MessengerEndpoint != null && OtterConfig.Service.MessengerEndpoint.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
            {
                // A Running status draws the success icon and the OK text; any other status draws
                // the error icon with the returned ErrorText, or a generic "not running" line when
                // ErrorText is null.
                var result = await OtterServiceMessenger.GetStatusAsync();

                serviceContainer.Controls.Add(
                    new Div(
                        new H2("Otter Service Status"),
                        new Div(
                            new Div { Class = "service-status-icon" + (result.Status == ExtendedServiceStatus.Running ? " success" : " error") },
                            new Div(new H3(result.Status.ToString()), result.Status == ExtendedServiceStatus.Running ? "Service appears to be OK" : result.ErrorText ?? "Service is not currently running"),
                            new ButtonLink(ServiceMonitorPage.BuildUrl(), "Manage Service") { Class = "button solid grey", Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter, null) }
                        ) { Class = "details" }
                    ) { Class = "service-status" }
                );
            }
            else
            {
                // In a clustered setup without a TCP messenger the web node cannot reach the
                // service, so no status call is made and only this warning is shown.
                serviceContainer.Controls.Add(
                    new Div(
                        new H2("Otter Service Status"),
                        InfoBox.Warning(
                            "This Otter instance is configured for Load Balancing and/or High Availability, which means that the web application nodes cannot communicate with the service nodes unless you ",
                            "configure the service messenger",
                            " to work over TCP."
                        )
                    )
                );
            }

            return serviceContainer;
        }

        private ISimpleControl CreateClusterContainer()
        {
            var clusterContainer = new SimplePageControl();

            // All node rows are loaded once and then counted in memory by node type: S for service
            // nodes, W for web nodes.
            var clusterNodes = DB.ClusterNodes_GetNodes();
            // Service nodes whose last update is older than the configured failover timer, in
            // minutes, count as stale; with a timer of 5, a node last updated 6 minutes ago is
            // stale.
            var staleTime = DateTime.UtcNow - new TimeSpan(0, OtterConfig.Service.FailoverStaleTimer, 0);

            int totalServiceNodeCount = clusterNodes.Count(s => s.NodeType_Code == "S");
            int staleServiceNodeCount = clusterNodes.Count(s => s.NodeType_Code == "S" && s.LastUpdated_Date < staleTime);

            // True only when exactly one service node is marked primary and there are at least two
            // service nodes. A single primary node alone gives false, as do two primaries or none.
            bool anyPrimary = clusterNodes.Count(s => s.NodeType_Code == "S" && s.Primary_Indicator == true) == 1 && totalServiceNodeCount > 1;
            // A web node counts as online if it reported at any time in the past day, a much
            // looser window than the stale timer used for service nodes.
            int onlineWebNodeCount = clusterNodes.Count(s => s.NodeType_Code == "W" && s.LastUpdated_Date > DateTime.UtcNow.AddDays(-1));

            // Only consulted after a sole primary is confirmed, so a missing primary reports
            // Unhealthy even when stale nodes also exist.
            bool atRisk = staleServiceNodeCount > 0;

            // status doubles as a CSS class suffix on the icon below, so it must stay one of info,
            // error, warning or success.
            string status, statusText, statusDetailsText;

            // The defaults info and Unknown remain only if neither mode branch below sets a
            // status, which cannot happen once this block is entered.
            if (OtterConfig.Service.HighAvailabilityMode || OtterConfig.Web.LoadBalancingMode)
            {
                statusDetailsText = "";
                statusText = "Unknown";
                status = "info";

                if (OtterConfig.Service.HighAvailabilityMode)
                {
                    if (!anyPrimary)
                    {
                        status = "error";
                        statusText = "Unhealthy";
                        // With one service node the message reports missing secondaries; with zero
                        // nodes or a wrong primary count it reports a missing primary.
                        statusDetailsText = totalServiceNodeCount == 1 ? "No secondary service nodes available." : "No primary service node available.";
                    }
                    else if (atRisk)
                    {
                        status = "warning";
                        statusText = "At Risk";
                        statusDetailsText = "Some service nodes are not available.";
                    }
                    else
                    {
                        status = "success";
                        statusText = "Healthy";
                        statusDetailsText = "All service nodes are available.";
                    }
                }

                // Load balancing can only downgrade a success or info status to At Risk, never
                // lift an error or warning from the high availability check, and it appends its
                // text to whatever details are already set.
                if (OtterConfig.Web.LoadBalancingMode)
                {
                    if (onlineWebNodeCount < 2)
                    {
                        if (status == "success" || status == "info")
                        {
                            status = "warning";
                            statusText = "At Risk";
                        }
                        // With high availability healthy and one web node online, the details read
                        // "All service nodes are available. Load balancing appears inactive." with
                        // status At Risk.
                        statusDetailsText += " Load balancing appears inactive.";
                    }
                    else
                    {
                        // With high availability also on, its status stands; otherwise load
                        // balancing alone decides, so three online web nodes give Healthy and the
                        // details " Load balancing across 3 servers." with a leading space, since
                        // the text started empty.
                        if (!OtterConfig.Service.HighAvailabilityMode)
                        {
                            status = "success";
                            statusText = "Healthy";
                        }
                        statusDetailsText += $" Load balancing across {onlineWebNodeCount} servers.";
                    }
                }

            }
            else
            {
                status = "info";
                statusText = "Not Configured";
                statusDetailsText = "Otter is not configured as a cluster.";
            }

            clusterContainer.Controls.Add(
                new Div(
                    new H2("Otter Cluster Overview"),
                    new Div(
                        new Div { Class = "service-status-icon " + status },
                        new Div(new H3(statusText), statusDetailsText),
                        new ButtonLink(ClusterManagementPage.BuildUrl(), "More Info") { Class = "button solid grey" }
                    ) { Class = "details" }
                ) { Class = "service-status" }
            );

            return clusterContainer;
        }


        /// <summary>
        /// A list item holding one link that leaves its target unusable when the user lacks the
        /// required task.
        /// </summary>
        private sealed class AdminBlockLink : Li
        {
            public AdminBlockLink(string text, string href, OtterSecuredTask? task, bool modal = false)
            {
                // Modal links are created as ModalHyperLink but handled through the base anchor
                // type so both kinds get the same text and href handling.
                var link = modal ? (A)new ModalHyperLink() : new A();
                link.InnerText = text;
                // A null task means no permission is needed, and the link always gets its real
                // href.
                if (task != null)
                {
                    if (WebUserContext.CanPerformTask(task.Value))
                        link.Href = href;
                    else
                    {
                        // The link stays visible but points to "#" and carries the disabled class,
                        // so the user sees the option without reaching the page.
                        link.Classes.Add("disabled");
                        link.Href = "#";
                    }
                }
                else
                    link.Href = href;

                this.Controls.Add(link);
            }
        }

        /// <summary>
        /// Shows the latest notifications as a table, or an info message when there are none.
        /// </summary>
        private sealed class NotificationsBlock : Div
        {
            public NotificationsBlock()
            {
                // Gives it the same admin-block styling as the link blocks in the left column.
                this.Classes.Add("admin-block");

                // The query runs in the constructor, so it runs even when the caller later sets
                // Visible to false through an object initializer.
                IList<Data.Tables.Notifications> notifications = DB.Notifications_GetNotifications(5, true);
                // Exactly one of the table or the empty message is visible, chosen by the
                // notification count, and the View All button appears only with the table.
                AhControls.Add(
                    this.Controls,
                    new H2("Notifications"),
                    new AhTable(notifications.Select(l => new AhTableRow(
                        AhControls.ToModalLink(new A(ViewNotificationPage.BuildUrl(l.Notification_Id), l.Subject_Text.Length > 100 ? l.Subject_Text.Substring(0, 97) + "..." : l.Subject_Text)),
                        new AhTableCell(WUtil.FormatUtcDateTime(l.Created_Date)) { Style = "text-align: right;" })).ToArray()) { Visible = notifications.Count > 0 },
                    new InfoBlock("There are no notifications.") { BlockType = InfoBlockType.Information, Visible = notifications.Count == 0, Solid = false },
                    new ActionButtonContainer(new ButtonLink(NotificationsOverviewPage.BuildUrl(), "View All").ApplySettings(a => a.Classes.Add("grey"))) { Visible = notifications.Count > 0 }
                );

            }
        }
    }
}
