/*
 * Builds the shared layout for pages that list executions. Four drop-downs for row count, run
 * state, status and mode are wired to a filter over a table, repeated in the banner, and followed
 * by the table in a bordered box. Subclasses supply the table, the breadcrumbs and optional extra
 * content, and read the Count, RunState, Status and Mode query arguments when they build the
 * table. Static helpers turn one execution row into cells: a mode name, a status badge, a
 * run-state badge and a compact duration.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Executions;

internal abstract class ExecutionsOverviewPageBase : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public int Count { get; set; } = 25;
    [QueryStringArgument(IsOptional = true)]
    public string RunState { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Status { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Mode { get; set; }

    protected override void CreateChildControls()
    {
        // The 25 option carries an empty value, pairing with Count's default of 25.
        var count = new Select([
            new Option("25", ""),
            (new[] { 100, 250, 500, 1000 }).Select(i => new Option(i.ToString()))
        ]);

        var runstate = new Select([
            new Option("any run state", ""),
            ExecutionRunState.GetValues().Select(v => new Option(ExecutionRunState.GetName(v), v))
        ]);

        var status = new Select([
            new Option("any status", ""),
            Data.Domains.ExecutionStatus.GetValues().Select(v => new Option(Data.Domains.ExecutionStatus.GetName(v), v))
        ]);

        var mode = new Select([
            new Option("any mode", ""),
            ExecutionType.GetValues().Select(v => new Option(ExecutionType.GetName(v), v))
        ]);

        var table = BuildTable();

        // Each filter key matches the name of a query-argument property declared above.
        var filter = new SimpleFilter(table);
        filter.Add("Count", count);
        filter.Add("RunState", runstate);
        filter.Add("Status", status);
        filter.Add("Mode", mode);
        this.HeadContent.Add(filter);

        var banner = new OtterBanner(
            this.Title,
            new BannerSection("Count:", count),
            new BannerSection("Run state:", runstate),
            new BannerSection("Status:", status),
            new BannerSection("Mode:", mode)
        );
        this.AddBreadcrumbs(banner);

        this.MainContent.Add(
            banner,
            new ContentContainer(
                this.GetAdditionalContent(),
                new BorderBox(table)
            )
        );
    }

    protected abstract Element BuildTable();
    protected abstract void AddBreadcrumbs(OtterBanner banner);
    protected virtual object GetAdditionalContent() => Enumerable.Empty<object>();

    protected static string GetExecutionModeName(Executions_Extended e)
    {
        // Rows with code "G" get their display name from a separate lookup of the full execution,
        // which costs one extra database call per such row; every other code is named from the
        // ExecutionType domain.
        if (e.ExecutionType_Code == "G")
        {
            var execution = DB.Executions_GetExecution(e.Execution_Id);
            return execution.ExecutionType_Name;
        }

        return ExecutionType.GetName(e.ExecutionType_Code);
    }

    protected static InfoBlock GetStatusBlock(Executions_Extended e)
    {
        // S, W and E map to Normal, Warning and Error, and only Error is drawn solid; any other
        // code, including null, shows Unknown.
        if (string.Equals(e.ExecutionStatus_Code, "S"))
            return new InfoBlock("Normal") { BlockType = InfoBlockType.Success, Solid = false };
        if (string.Equals(e.ExecutionStatus_Code, "W"))
            return new InfoBlock("Warning") { BlockType = InfoBlockType.Warning, Solid = false };
        if (string.Equals(e.ExecutionStatus_Code, "E"))
            return new InfoBlock("Error") { BlockType = InfoBlockType.Error, Solid = true };

        return new InfoBlock("Unknown") { BlockType = InfoBlockType.SuperDisabled, Solid = false };
    }
    protected static InfoBlock GetRunStateBlock(Executions_Extended e)
    {
        // C, X and P map to Completed, Executing and Pending; anything else falls back to an
        // informational Unknown.
        if (string.Equals(e.ExecutionRunState_Code, "C"))
            return new InfoBlock("Completed") { BlockType = InfoBlockType.Success, Solid = false };
        if (string.Equals(e.ExecutionRunState_Code, "X"))
            return new InfoBlock("Executing") { BlockType = InfoBlockType.Information, Solid = false };
        if (string.Equals(e.ExecutionRunState_Code, "P"))
            return new InfoBlock("Pending") { BlockType = InfoBlockType.Pending, Solid = false };

        return InfoBlock.Info("Unknown");
    }

    protected static string FormatDuration(DateTime start, DateTime? end)
    {
        // A missing end time shows "-". Under a minute, two significant digits are kept, so 5.67 s
        // gives "5.7s". Under an hour, 125 s gives "2min 5s". Beyond that, 3725 s gives "1h 2min"
        // and the seconds are dropped.
        if (!end.HasValue)
            return "-";

        TimeSpan span = end.Value.Subtract(start);
        double seconds = span.TotalSeconds;
        if (seconds < 60)
            return seconds.ToString("G2") + "s";

        double minutes = span.TotalMinutes;
        if (minutes < 60)
            return (int)minutes + "min " + span.Seconds + "s";

        return (int)span.TotalHours + "h " + span.Minutes + "min";
    }
}
