/*
 * Lists the most recent executions for one server, named by the ServerName query argument. One
 * server lookup is wrapped in a LazyAsync, and the title, breadcrumbs, table query and environment
 * ids all read it through Value. The count, run-state and status filters are passed to the
 * database query, and the result is then narrowed by mode in memory.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Web;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Executions;

[CanonicalUrl("/servers/executions")]
[SecuredTaskRequired(OtterSecuredTask.Executions_View)]
internal sealed class ServerExecutionsPage : ExecutionsOverviewPageBase, IScopedByEnvironments
{
    private readonly LazyAsync<DB.Outputs.Servers_GetServer> getServer;

    public ServerExecutionsPage()
    {
        // The sync and async factories run the same lookup with a null first argument and the
        // current ServerName, so ServerName must be bound before Value is first read.
        this.getServer = new LazyAsync<DB.Outputs.Servers_GetServer>(
            () => DB.Servers_GetServer(null, this.ServerName),
            () => DB.Servers_GetServerAsync(null, this.ServerName)
        );
    }

    [QueryStringArgument]
    public string ServerName { get; set; }
    /// <summary>
    /// Server falls back to the default value when no server matched, while the title and
    /// breadcrumbs use First, which throws in that case.
    /// </summary>
    public Servers_Extended Server => this.getServer.Value.Servers_Extended.FirstOrDefault();
    public IEnumerable<int> EnvironmentIds => this.getServer.Value.Environments_Slim.Select(e => e.Environment_Id);

    public static string BuildUrl(string serverName) => 
        HttpArgumentProvider.BuildUrl<ServerExecutionsPage>(Arg("ServerName", serverName));

    protected override void CreateChildControls()
    {
        // Title is set before the base call because the base builds its banner from it.
        this.Title = this.getServer.Value.Servers_Extended.First().Server_Name;

        base.CreateChildControls();
    }

    protected override Element BuildTable()
    {
        var db = DB.Context.Default;
        // Mode is applied after the database returns at most Count rows, so with a mode filter the
        // table can show fewer than Count rows.
        var executions = db.Executions_GetExecutionsForServer(
                this.Server.Server_Id,
                this.Count,
                this.RunState,
                this.Status,
                null
            )
            .Where(e => this.Mode == null || this.Mode == e.ExecutionType_Code)
            .ToList();

        var table = new StyledTable(
            new StyledTableHeaderRow("Type", "Start Date", "Duration", "Job Name", "Status", "Run State")
        )
        {
            ID = "jobs-history"
        };

        foreach (var e in executions)
        {
            table.Rows.Add(
                new StyledTableRow(
                    new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), GetExecutionModeName(e)),
                    WUtil.FormatUtcDateTime(e.Start_Date, DateTimeFormat.Short),
                    FormatDuration(e.Start_Date, e.End_Date),
                    new LiteralHtml(e.Job_Name, true),
                    GetStatusBlock(e),
                    GetRunStateBlock(e)
                )
            );
        }

        // The placeholder cell spans all six header columns.
        if (executions.Count == 0)
        {
            table.Rows.Add(
                new StyledTableRow(new StyledTableCell("No executions found.") { ColumnSpan = 6 })
            );
        }

        return table;
    }

    protected override void AddBreadcrumbs(Controls.Layout.OtterBanner banner)
    {
        var server = this.getServer.Value.Servers_Extended.First();
        banner.Add("Servers", ListServersPage.BuildUrl());
        banner.Add(server.Server_Name, ServerDetailsPage.BuildUrl(server.Server_Name));
    }

    protected override object GetAdditionalContent() => new ServerTabs(this);
}
