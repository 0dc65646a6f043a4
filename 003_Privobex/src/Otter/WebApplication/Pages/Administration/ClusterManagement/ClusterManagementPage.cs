/*
 * Builds an admin page from the cluster node rows in the database, grouped by server name, with
 * one table row for each server's web component and one for its service component. Each row's
 * stored configuration XML is turned into a ClusterNodeConfiguration, and a failure becomes null,
 * which the page shows as an error. Heartbeat age sets the warning and error levels, and the
 * results also feed the summary table of primary and backup servers. Delete buttons call
 * DeleteNode through AJAX and then refresh the page.
 */
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;

/// <summary>
/// Viewing the page requires the Admin_ConfigureOtter task, the same task the delete method checks.
/// </summary>
[PageTitle("Cluster Management")]
[CanonicalUrl("/administration/cluster")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ClusterManagementPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ClusterManagementPage>();

    protected override void CreateChildControls()
    {
        // Each returned row is one component: a server name plus a type code, where "W" means web
        // and "S" means service.
        var clusterNodes = DB.ClusterNodes_GetNodes();

        // Keeps the raw row next to its parsed configuration. The configuration is null when
        // parsing fails, so later code can tell "not registered" apart from "unreadable".
        var nodeConfigs = clusterNodes
            .Select(data => new
            {
                data,
                config = TryCreateConfig(data)
            })
            .ToList();

        // One entry per server name. Web is in warning when its heartbeat is over a day old.
        // Service warns past FailoverStaleTimer minutes and is in error past three times that, so
        // with a timer of 5 that is 5 and 15 minutes. All() on an empty set is true, so a server
        // with no service row counts as in error.
        var simpleDict = nodeConfigs
            .GroupBy(s => s.data.Node_Name)
            .Select(g => new
            {
                ServerName = g.Key,
                WebNode = g.FirstOrDefault(s => s.data.NodeType_Code == "W"),
                WebNodeInWarn = g.Any(s => s.data.NodeType_Code == "W" && s.data.LastUpdated_Date < DateTime.UtcNow.AddDays(-1)),
                ServiceNode = g.FirstOrDefault(s => s.data.NodeType_Code == "S"),
                ServiceNodeInError = g.Where(s => s.data.NodeType_Code == "S")
                    .All(nodeInfo => nodeInfo.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-OtterConfig.Service.FailoverStaleTimer * 3)),
                ServiceNodeInWarn = g.Where(s => s.data.NodeType_Code == "S")
                    .Any(nodeInfo => nodeInfo.data.LastUpdated_Date < DateTime.UtcNow.AddMinutes(-OtterConfig.Service.FailoverStaleTimer))
            })
            .ToList();

        // Four columns: server, component, health checks and the delete action.
        var tbl = new StyledTable(new StyledTableHeaderRow("Server", "Component", "Health & Verification", ""))
        {
            ID = "tblServers"
        };


        foreach (var s in simpleDict)
        {
            // The values are null when that component is missing or its configuration did not
            // parse.
            var webNode = s.WebNode?.config;
            var serviceNode = s.ServiceNode?.config;
            // Uses the web configuration first and falls back to the service one for the platform
            // and IP list.
            var firstNode = webNode ?? serviceNode;
            var firstNodeCell = new StyledTableCell(
                new Div(
                    s.ServiceNodeInWarn || s.WebNodeInWarn
                        ? new B(Warn(s.ServerName))
                        : new B(s.ServerName)
                )
            );
            // The server cell spans both the web row and the service row, so the service row gets
            // no server cell of its own.
            firstNodeCell.Attributes["rowspan"] = "2";

            if (firstNode is null)
                firstNodeCell.Controls.Add(Error("Unknown configuration"));
            else
                firstNodeCell.Controls.Add(
                    new Div(new I(firstNode.Platform)),
                    new Ul(firstNode?.IpAddresses.Select(s => new Li(s)))
                );

            // The web row starts with the shared server cell, and the service row starts empty
            // with a bottom border that ends the server's block.
            var rw = new StyledTableRow(firstNodeCell);
            var sw = new StyledTableRow
            {
                Style = "border-bottom: solid 1px black;"
            };

            tbl.Rows.Add(rw);
            tbl.Rows.Add(sw);

            // Status cell for the web component: error if missing, warning if stale, otherwise
            // info.
            if (s.WebNode is null)
                rw.Cells.Add(new StyledTableCell(Error("Web")));
            else if (s.WebNodeInWarn)
                rw.Cells.Add(new(Warn("Web")));
            else
                rw.Cells.Add(new(Info("Web")));

            // A missing service component or one past the error threshold shows as an error.
            if (s.ServiceNode is null || s.ServiceNodeInError)
                sw.Cells.Add(new StyledTableCell(Error("Service")));
            else if (s.ServiceNodeInWarn)
                sw.Cells.Add(new(Warn("Service")));
            else
                sw.Cells.Add(new(Info("Service")));

            // Fills the health and action columns the same way for the web row and the service
            // row.
            foreach (var (by, literalTableRow) in new[]
                     {
                         (s.WebNode, rw),
                         (s.ServiceNode, sw)
                     })
            {
                var node = by?.config;
                var servCell = new StyledTableCell();

                literalTableRow.Cells.Add(servCell);

                // A null configuration means either the component has no row at all or its XML
                // failed to parse.
                if (node == null)
                {
                    if (by == null)
                        servCell.Controls.Add(Error("Component not registered (unknown status)."));
                    else
                        servCell.Controls.Add(Error("Error reading component configuration. Restart the component to resolve."));
                }
                else
                {
                    // Reaching this branch means the row exists. A stale web heartbeat only warns,
                    // but a service heartbeat past three times the timer becomes an error.
                    if ((by?.data.NodeType_Code ?? "N") == "S" && s.ServiceNodeInWarn ||
                        (by?.data.NodeType_Code ?? "N") == "W" && s.WebNodeInWarn)
                    {
                        if (by!.data.NodeType_Code == "S" && s.ServiceNodeInError)
                            servCell.Controls.Add(new Div(Error($"Stale heartbeat: {WUtil.FormatUtcDateTime(by.data.LastUpdated_Date)}")));
                        else
                            servCell.Controls.Add(new Div(Warn($"Stale heartbeat: {WUtil.FormatUtcDateTime(by.data.LastUpdated_Date)}")));
                    }
                    else
                    {
                        servCell.Controls.Add(new Div(Success($"Recent heartbeat: {WUtil.FormatUtcDateTime(by!.data.LastUpdated_Date)}")));
                    }

                    // Compares the component's version with ClusterNodeConfiguration.Current and
                    // warns on any difference.
                    if (node.ApplicationVersion == ClusterNodeConfiguration.Current.ApplicationVersion)
                        servCell.Controls.Add(new Div(Success($"Software version")));
                    else
                        servCell.Controls.Add(new Div(Warn($"Unexpected version: {node.ApplicationVersion}")));

                    // Checked for both component types; the machine key check below applies to web
                    // components only.
                    servCell.Controls.Add(node.AesEncryptedValid
                        ? new Div(Success("Encryption key consistent"))
                        : new Div(Error("Encryption key decryption failure"))
                    );

                    if (by!.data.NodeType_Code == "W")
                    {
                        servCell.Controls.Add(node.MachineProtectedValid
                            ? new Div(Success("Machine key consistent"))
                            : new Div(Error("Machine key decryption failure"))
                        );
                    }
                }

                // Adds an empty cell when there is no row to delete, so each row still has four
                // columns.
                if (by == null)
                {
                    literalTableRow.Cells.Add(new StyledTableCell());
                }
                else
                {
                    // The delete action receives the server name and type code, which are the same
                    // two keys DeleteNode passes to the database. It is hidden from users without
                    // the configure task, and the page reloads after it closes.
                    literalTableRow.Cells.Add(new StyledTableCell(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<string, string>(DeleteNode, s.ServerName, by.data.NodeType_Code))
                        {
                            Visible = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter),
                            RefreshOnClose = true,
                            ConfirmationMessage = "Are you sure you want to delete this component information? This should only be done for inactive components that you've removed."
                        }
                    ));
                }
            }
        }

        // Counts every row with the primary flag set, of either type, by server name.
        var primaryServers = clusterNodes.Where(s => s.Primary_Indicator).Select(s => s.Node_Name).ToList();

        // With failover on, exactly one primary is expected, and zero or several show as errors.
        // With failover off, the page shows the machine name of the process rendering it.
        var primaryServerText = OtterConfig.Service.HighAvailabilityMode
            ? primaryServers.Count == 1
                ? Info(primaryServers.First())
                : primaryServers.Count == 0
                    ? Error("No primary service component")
                    : Error($"Multiple service components are primary: {string.Join(",", primaryServers)}")
            : Info(Environment.MachineName);

        // Service components not flagged primary are listed as backups.
        var ineligiblePrimaryNodeVisible = simpleDict.Where(s => s.ServiceNode is not null && !s.ServiceNode.data.Primary_Indicator)
            .ToList();

        // Typed as object because the branches give either an InfoBlock or a Span. Each backup
        // server name is colored by its service health.
        object primaryEligibleText = !OtterConfig.Service.HighAvailabilityMode
            ? Warn("Secondary service components are only available when automatic failover is enabled")
            : ineligiblePrimaryNodeVisible.Count != 0
                ? new Span(ineligiblePrimaryNodeVisible.Select(s => s.ServiceNodeInError ? Error(s.ServerName) : s.ServiceNodeInWarn ? Warn(s.ServerName) : Success(s.ServerName)))
                : Error("No secondary service components in the cluster");

        // The free-edition box appears when the license is free or invalid, and the last box
        // appears when enterprise features are missing. Both link to adding a manual component.
        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Information,
                    "Otter can be configured as a server cluster, over any number of servers for both ",
                    PrivobexDocsLink.HighAvailability("load-balancing and automatic failover"),
                    " purposes. This page lists the components (i.e. Web or Service components of an Otter server) that have self-registered in the ",
                    "cluster."
                ),
                new InfoBox(
                    InfoBoxType.Warning,
                    PrivobexDocsLink.HighAvailability("Load-balancing and automatic failover"),
                    " is not available in Otter Free. You can ",
                    new ModalHyperLink(AddManualNode.BuildUrl(), "manually add a component") { RefreshOnClose = true },
                    " to see what this page might look like if multiple components were registered."
                ){Visible = LicensingInformation.IsFreeEditionOrInvalid},
                new TitledContainer("Cluster Configuration", new StyledTable(new StyledTableRow("Servers in cluster", simpleDict.Count, ""),
                    new StyledTableRow("Load balancing", OtterConfig.Web.LoadBalancingMode ? Success("Enabled") : Warn("Disabled"), new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(false), "change").ToSecuredLink(OtterSecuredTask.Admin_ConfigureOtter)),
                    new StyledTableRow("Automatic failover", OtterConfig.Service.HighAvailabilityMode ? Success("Enabled") : Warn("Disabled"), new Div(new ModalHyperLink(ConfigureFailOver.BuildUrl(), "configure").ToSecuredLink(OtterSecuredTask.Admin_ConfigureOtter), " | ", new ModalHyperLink(ChangeAvailabilityPage.BuildUrl(true), "change").ToSecuredLink(OtterSecuredTask.Admin_ConfigureOtter))),
                    new StyledTableRow("Primary server", primaryServerText, ""),
                    new StyledTableRow("Backup servers", primaryEligibleText, "")
                ){ID = "tblClusterInfo" }),
                new TitledContainer("Servers in Cluster", tbl),
                new InfoBox(
                    InfoBoxType.Warning,
                    new B("Load Balancing and High Availability"),
                    " are only available in Otter Enterprise. You can ",
                    new ModalHyperLink(AddManualNode.BuildUrl(), "manually add a component") { RefreshOnClose = true },
                    " to see what this page might look like if multiple components were registered."
                ){Visible = !LicensingInformation.HasEnterpriseFeatures}
            )
        );
    }

    /// <summary>
    /// Non-solid info blocks used for the page's status colors.
    /// </summary>
    private static InfoBlock Error(string text) => new(text) { BlockType = InfoBlockType.Error, Solid = false };
    private static InfoBlock Warn(string text) => new(text) { BlockType = InfoBlockType.Warning, Solid = false };
    private static InfoBlock Success(string text) => new(text) { BlockType = InfoBlockType.Success, Solid = false };
    private static InfoBlock Info(string text) => new(text) { BlockType = InfoBlockType.Information, Solid = false };

    /// <summary>
    /// Catches any exception and returns null, so one bad configuration shows as a per-row error
    /// and the rest of the page still renders.
    /// </summary>
    private static ClusterNodeConfiguration? TryCreateConfig(ClusterNodes node)
    {
        try
        {
            return Persistence.DeserializeFromPersistedObjectXml<ClusterNodeConfiguration>(node.Node_Configuration, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// AJAX endpoint behind the delete buttons. It needs the same task as the page and removes the
    /// one row that matches both server name and type code.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    private static void DeleteNode(string serverName, string nodeType)
    {
        DB.ClusterNodes_DeleteNode(serverName, nodeType);
    }

    /// <summary>
    /// Loads the stylesheet that sits beside this page.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/clustermanagement/clustermanagementpage.cs.css"));
    }
}
