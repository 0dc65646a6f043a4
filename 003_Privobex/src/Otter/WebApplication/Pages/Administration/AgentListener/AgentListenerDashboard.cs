/*
 * Renders the admin page that reports the agent listener's settings and the connections it has
 * received. It counts servers whose agent configuration is a PullTcpAgent, shows whether the
 * listener is enabled and on which port, and opens ConfigureAgentListenerPage in a modal that
 * refreshes this page when closed. Below that, a filterable table lists agent connections. Each
 * row has a status block and, for inactive rows, a delete button that posts back to
 * DeleteConnection.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

using ActionButtonContainer = Privobex.Web.Controls.Layout.ActionButtonContainer;

namespace Privobex.Otter.WebApplication.Pages.Administration.AgentListener;

/// <summary>
/// The Admin_ConfigureOtter task guards the page here, and DeleteConnection carries its own copy of
/// the same attribute because it is reached through AJAX.
/// </summary>
[PageTitle("Agent Listener Dashboard")]
[CanonicalUrl("/administration/agent-listener")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class AgentListenerDashboard : OtterSimplePage
{
    /// <summary>
    /// Row limit chosen in the filter. It is kept as a string because the filter also offers "all",
    /// and it is parsed to an int only when the connections are queried.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Count { get; set; }

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AgentListenerDashboard>();

    protected override void CreateChildControls()
    {
        // Only servers whose stored agent configuration Persistence reports as exactly
        // PullTcpAgent are counted in the summary below.
        var servers = DB.Context.Default.Servers_GetServers()
            .Where(s => Serialization.Persistence.IsExactType<PullTcpAgent>(s.Agent_Configuration))
            .ToList();

        var overviewContainer = new InfoBox(
            InfoBoxType.Info,
            new H2("Privobex Agent Listener Status: ", OtterConfig.Agents.ListenerEnabled ? "Enabled" : "Disabled"),
            new P($"{servers.Count} servers in Otter are configured to listen for connections from Privobex Agents."),
            new P($"The Otter Service is listening connections from Privobex Agents on port {OtterConfig.Agents.ListenerPort}.")
            {
                Visible = OtterConfig.Agents.ListenerEnabled
            },
            new P("Otter can be configured to listen for Privobex Agents that are configured in Outbound Communication mode.")
            {
                Visible = OtterConfig.Agents.ListenerEnabled
            },
            new ActionButtonContainer(
                new OpenModalButtonLink(ConfigureAgentListenerPage.BuildUrl(), "Configure")
                {
                    RefreshOnClose = true
                }
            )
        );

        var tblConnections = new StyledTable(
            new StyledTableHeaderRow("From", "Established", "Status", ""))
        {
            ID = "tblConnections"
        };

        // The filter's "Count" key matches the Count query argument above, and its options run
        // from 25 to 1000 rows plus "all".
        this.HeadContent.Add(
            new SimpleFilter(
                tblConnections
            )
            {
                { "Count",
                    new Select(
                        Enumerable.Select<int, Option>([25, 50, 100, 250, 500, 1000], i => new Option(i.ToString())),
                        new Option("all")
                    )
                }
            }
        );

        // Records whether the query returned any rows, so an empty table gets a single placeholder
        // row spanning all four columns.
        var hasConnections = false;
        foreach (var connection in DB.AgentConnections_GetConnections(AH.ParseInt(this.Count)))
        {
            hasConnections = true;

            // A live connection has no disconnect date, so its duration runs to now. For example,
            // a connection established at 10:00 UTC and viewed at 11:30 gives 1:30, shown as "1 hr
            // 30 min".
            var totalTime = (connection.Disconnected_Date ?? DateTime.UtcNow) - connection.Established_Date;

            InfoBlock statusMessage;
            // Code "A" is shown as active with its duration and "D" as disconnected with its date.
            // Any other code is shown as rejected with the connection's detail text.
            if (connection.ConnectionStatus_Code == "A")
                statusMessage = InfoBlock.Success("Active for " + FormatTimeSpan(totalTime));
            else if (connection.ConnectionStatus_Code == "D")
                statusMessage = InfoBlock.Info("Disconnected since " + Web.WUtil.FormatUtcDateTime(connection.Disconnected_Date, Web.DateTimeFormat.Long));
            else
                statusMessage = InfoBlock.Error("Rejected", new LiteralHtml("<br/>"), connection.Details_Text);

            // Active rows keep their delete button hidden, so from this table only disconnected or
            // rejected connections can be removed.
            tblConnections.Rows.Add(
                new StyledTableRow(
                    connection.FromAddress_Text,
                    Web.WUtil.FormatUtcDateTime(connection.Established_Date, Web.DateTimeFormat.Long),
                    statusMessage,
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteConnection, connection.AgentConnection_Id))
                        {
                            Visible = (connection.ConnectionStatus_Code != "A")
                        }
                    )
                )
            );
        }

        if (!hasConnections)
            tblConnections.Rows.Add(new StyledTableRow(new StyledTableCell("No agent connections have been received.") { ColumnSpan = 4 }));

        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            new ContentContainer(
                overviewContainer,
                new BorderBox(tblConnections)
            )
        );
    }

    /// <summary>
    /// Shows at most two units, picked by size: 45 s gives "45 sec", 90 min gives "1 hr 30 min",
    /// and 26 h gives "1 days 2 hr". Below one minute, Seconds equals the whole length, so the
    /// first branch drops nothing.
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        if (ts.TotalMinutes < 1)
        {
            return $"{ts.Seconds} sec";
        }
        else if (ts.TotalHours < 1)
        {
            return $"{ts.Minutes} min";
        }
        else if (ts.Days < 1)
        {
            return $"{ts.Hours} hr {ts.Minutes} min";
        }
        else
        {
            return $"{ts.Days} days {ts.Hours} hr";
        }
    }

    /// <summary>
    /// Called through AJAX with the row's AgentConnection_Id and removes that connection record.
    /// </summary>
    [AjaxMethod]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Admin_ConfigureOtter)]
    private static void DeleteConnection(int connectionId) => DB.AgentConnections_DeleteConnection(connectionId);
}
