/*
 * Builds the executions table from one database context. Execution rows are fetched by count, run
 * state and status, kept only where the user may manage jobs in an environment of the execution's
 * server and, when Mode is set, only when its type code matches. Each kept row links to its
 * details page, and a placeholder row appears when none remain.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Security;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Executions;

[CanonicalUrl("/executions")]
[PageTitle("Executions")]
internal sealed class ExecutionsOverviewPage : ExecutionsOverviewPageBase, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ExecutionsOverviewPage>();

    public void ValidatePrivileges()
    {
    }

    protected override Element BuildTable()
    {
        // Both queries below are materialized before the context is disposed at the end of the
        // method.
        using var context = new DB.Context();

        // Keyed by nullable server id so it can be indexed with an execution's server id.
        var envServers = context.EnvironmentServers_GetEnvironmentServers()
            .ToLookup(es => es.Server_Id as int?, es => es.Environment_Id);

        // Count limits the database query, but rows are removed after it, so the table can hold
        // fewer than Count rows.
        var executions = context.Executions_GetExecutions(this.Count, this.RunState, this.Status)
            .ToList();

        var visibleExecutions = executions
            .Where(e => WebUserContext.CanPerformTaskInAnyEnvironments(OtterSecuredTask.Jobs_Manage, envServers[e.Server_Id ?? 0]))
            .Where(e => this.Mode == null || this.Mode == e.ExecutionType_Code);

        // Materialized so the emptiness check below does not rebuild the rows.
        var rows = visibleExecutions.Select(
            e => new StyledTableRow(
                new A(ExecutionDetailsPage.BuildUrl(e.Execution_Id), GetExecutionModeName(e)),
                WUtil.FormatUtcDateTime(e.Start_Date, Web.DateTimeFormat.Long),
                FormatDuration(e.Start_Date, e.End_Date),
                new InlineButtonContainer(e.Server_Id == null ? "-" : new ServerButtonLink
                (
                    e.Server_Name!
                ))
                {
                    Small = true
                },
                new LiteralHtml(e.Job_Name!, true),
                GetStatusBlock(e),
                GetRunStateBlock(e),
                ""
            )
        ).ToList();

        // The empty-state cell spans all 8 header columns and shows only when no row passed the
        // filters.
        return new StyledTable(
            new StyledTableHeaderRow(
                "Type",
                "Start Date",
                "Duration",
                "Server",
                "Job Name",
                "Status",
                "Run State",
                ""
            ),
            rows,
            new StyledTableRow(new StyledTableCell("There are no job executions that match the specified criteria.") { ColumnSpan = 8 }) { Visible = !rows.Any() }
        )
        {
            ID = "jobs-history"
        };
    }

    protected override void AddBreadcrumbs(OtterBanner banner)
    {
        banner.Add("Administration", AdministrationOverviewPage.BuildUrl());
    }
}
