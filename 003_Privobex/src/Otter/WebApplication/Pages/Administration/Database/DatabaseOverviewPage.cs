/*
 * Builds the database overview admin page, which shows connection and server details plus health
 * indicators that depend on whether the backend is PostgreSQL or SQL Server. It first invalidates
 * the config cache and reads DB.Database_GetInfo, then fills one shared details table. The
 * PostgreSQL branch adds transaction-age and logging rows and a top-ten table of table statistics
 * from DatabaseMan.GetDatabaseInfoAsync. The SQL Server branch adds recovery-model,
 * snapshot-isolation and statistics rows instead. LaterOf and GetConnectionStringDisplay are
 * static helpers used for the statistics timestamps and for a masked connection string.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[PageTitle("Database Overview Page")]
[CanonicalUrl("/administration/database")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class DatabaseOverviewPage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseOverviewPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // The tab strip links this page and the tables page, and this page is marked active.
        var container = new ContentContainer(
            new SolidTabs
            (
                new Tab("Overview", BuildUrl(), isActive: true),
                new Tab("Tables & Data Storage", DatabaseTablesPage.BuildUrl(), isActive: false)
            )
        );

        this.MainContent.Add(
            new OtterAdminBanner(this.Title),
            container
        );

        // The cache is invalidated so that the schema version shown below comes from a fresh read,
        // not from a cached value.
        OtterConfig.InvalidateCache();

        var dbInfo = DB.Database_GetInfo();
        var isPosgres = SharedConfig.PostgresEnabled;

        // On SQL Server an extra info box is shown at the top explaining that data can be migrated
        // to the embedded PostgreSQL engine.
        if (!isPosgres)
        {
            container.Controls.Add(
                new Privobex.Otter.WebApplication.Onboarding.CuteInfoBox(
                    "PostgreSQL Backend",
                    new SimplePageControl(
                        new P("BuildMaster includes an embedded database engine (PostgreSQL).\nThis engine can replace Microsoft SQL Server and make BuildMaster even easier to maintain."),
                        new P("To try out the new database backend, you'll need to migrate data from your existing database (Microsoft SQL Server)."),
                        new P("Note that Microsoft SQL Server will continue to be supported as a database backend through at least BuildMaster 2026."),
                        new ActionButtonContainer(
                            new ButtonLink("https://docs.example/docs/installation/postgresql#migrating-from-sqlserver-bm?utm_source=otter&utm_medium=product&utm_campaign=otter25", "Learn More »")
                            {
                                Target = "_blank"
                            }
                        )
                    ),
                    "migrate-sql.svg"
                )
            );
        }

        // Each value falls back to "Unknown" when dbInfo is null, so the table still renders if
        // the info query returned nothing. Both branches append further rows to this same table.
        var table = new AhTable(
            new AhTableRow("Name:", new AhTableCell(dbInfo?.Database_Name ?? "Unknown")),
            new AhTableRow("Collation:", dbInfo?.Collation_Name ?? "Unknown"),
            new AhTableRow("Connection String:", GetConnectionStringDisplay()),
            new AhTableRow("DB Schema:", OtterConfig.Diagnostics.DbVersion ?? "Unknown"),
            new AhTableRow("Database Server:", dbInfo?.ServerVersion_Text ?? "Unknown")
        )
        { Class = "details" };

        if (isPosgres)
        {
            // The import link is offered only on PostgreSQL; the SQL Server heading has just
            // export.
            container.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading
                    (
                        "Database Details",
                        new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink(),
                        " | ",
                        new A(ImportDatabasePage.BuildUrl(), "import").ToModalLink()
                    ),
                    table
                )
            );

            var dbStats = await DatabaseMan.GetDatabaseInfoAsync(this.Context.CancellationToken);
            // When statistics are unavailable, the transaction-age row, the logging row and the
            // statistics table are all left out.
            if (dbStats is not null)
            {
                // The thresholds are checked from the top down. For example, an age of 600,000,000
                // fails the 1,000,000,000 test and matches 500,000,000, which gives a warning
                // labelled "Monitor". An age of 1,200,000,000 gives the error block. Every outcome
                // links to the vacuum-freeze page.
                var transactionHighlightClass = dbStats.TransactionIdAge switch
                {
                    >= 1000000000 => InfoBlock.Error(new A(VacuumFreezeDatabasePage.BuildUrl(), "Action Recommended").ToModalLink()),
                    >= 500000000 => InfoBlock.Warning(new A(VacuumFreezeDatabasePage.BuildUrl(), "Monitor").ToModalLink()),
                    _ => new InfoBlock(InfoBlockType.Success, new A(VacuumFreezeDatabasePage.BuildUrl(), "Healthy").ToModalLink())
                    {
                        // A non-solid block keeps the healthy state visually quieter than the
                        // warning and error states.
                        Solid = false
                    }
                };

                table.AddRow(
                    "Transaction ID Age:",
                    new AhTableCell(dbStats.TransactionIdAge, " ", transactionHighlightClass)
                );

                // The enabled state is shown as a warning, since logging is meant for short
                // diagnostic use. Both states link to the logging modal.
                if (DatabaseMan.IsPostgresLoggingEnabled())
                {
                    table.AddRow(
                        "Logging:",
                        new AhTableCell(InfoBlock.Warning(new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Enabled").ToModalLink()))
                    );
                }
                else
                {
                    table.AddRow(
                        "Logging:",
                        new AhTableCell(
                            new InfoBlock(InfoBlockType.Success, new A(ConfigureDatabaseLoggingPage.BuildUrl(), "Inactive").ToModalLink()) { Solid = false }
                        )
                    );
                }

                // The first key is a boolean sorted descending, so "large" tables come first. A
                // table counts as large when its size is at least 1,000,000 or its live plus dead
                // rows reach 1,000; for example, 500 rows in 2,000,000 bytes qualifies. Ties are
                // broken by bloat, then by total rows, and only ten rows are kept.
                var topTables = dbStats.TableStats
                    .OrderByDescending(t => t.Size >= 1_000_000 || (t.LiveTuples + t.DeadTuples) >= 1_000)
                    .ThenByDescending(t => t.Bloat)
                    .ThenByDescending(t => t.LiveTuples + t.DeadTuples)
                    .Take(10);

                var statsTable = new AhTable(
                    new AhTableHeaderRow("Table", "Size", "Rows", "Wasted Space", "Last Vacuum", "Last Analyze")
                );

                foreach (var t in topTables)
                {
                    // Bloat is formatted with P0 as a whole percentage, for example 0.25 becomes
                    // about 25%. The "(auto)" suffix appears only when the automatic timestamp is
                    // strictly later than the manual one, with null treated as DateTime's default.
                    statsTable.AddRow(
                        t.Name,
                        t.Size.FormatSize(),
                        t.LiveTuples.FormatCount(),
                        $"{t.Bloat:P0} ({t.DeadTuples.FormatCount()} dead)",
                        LaterOf(t.LastVacuum, t.LastAutoVacuum).FormatUtcDateTime(DateTimeFormat.Long) + ((t.LastAutoVacuum ?? default) > (t.LastVacuum ?? default) ? " (auto)" : ""),
                        LaterOf(t.LastAnalyze, t.LastAutoAnalyze).FormatUtcDateTime(DateTimeFormat.Long) + ((t.LastAutoAnalyze ?? default) > (t.LastAnalyze ?? default) ? " (auto)" : "")
                    );
                }

                container.Controls.Add(
                    new TitledContainer(
                        new TitledContainerHeading(
                            "Top Table Statistics",
                            new A(VacuumDatabasePage.BuildUrl(), "vacuum & analyze").ToModalLink()
                        ),
                        statsTable
                    )
                );
            }
        }
        else
        {
            // The text shows the model name and number, with -1 standing for an unknown number
            // when dbInfo is null.
            object recoveryModelContents = $"{dbInfo?.RecoveryModelDesc_Text ?? "Unknown"} ({dbInfo?.RecoveryModel ?? -1})";
            // A recovery model of 1 replaces the plain text with a warning block that explains the
            // issue in its tooltip.
            if (dbInfo is not null && dbInfo.RecoveryModel == 1)
            {
                recoveryModelContents = new InfoBlock(InfoBlockType.Warning, recoveryModelContents)
                {
                    Title = "This should be SIMPLE; a FULL recovery model is not required for ProGet, but this setting will cause \nperformance to severely be degraded."
                };
            }

            // The text is "unknown" when the flag is null, otherwise True or False.
            object isRCSOnContents = $"{(dbInfo?.IsReadCommittedSnapshotOn == null ? "unknown" : dbInfo.IsReadCommittedSnapshotOn == 1)}";
            // The warning applies whenever the flag is not 1, so a null or unknown value is
            // flagged as well.
            if (dbInfo?.IsReadCommittedSnapshotOn != 1)
            {
                isRCSOnContents = new InfoBlock(InfoBlockType.Warning, isRCSOnContents)
                {
                    Title = "This should be True; disabling RCS will cause performance to severely be degraded."
                };
            }

            table.Body.Rows.AddRange(
                [
                    new AhTableRow("Recovery Model:", recoveryModelContents),
                    new AhTableRow("Read Committed Snapshot:", isRCSOnContents),
                    new AhTableRow("Auto Update Stats:", new AhTableCell($"{(dbInfo?.IsAutoUpdateStatsOn == null ? "unknown" : dbInfo.IsAutoUpdateStatsOn == 1)} ", new A(UpdateStatisticsPage.BuildUrl(), "[manual update]").ToModalLink()))
                ]
            );

            container.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Database Details",
                        new A(ExportDatabasePage.BuildUrl(), "export").ToModalLink()
                    ),
                    table
                )
            );
        }
    }

    /// <summary>
    /// A null is compared as DateTime's default, and ties go to second. For example, (null, 5 May)
    /// returns 5 May, and when both are null the result is null.
    /// </summary>
    internal static DateTime? LaterOf(DateTime? first, DateTime? second) => first.GetValueOrDefault() > second.GetValueOrDefault() ? first : second;

    /// <summary>
    /// A non-empty SQL Server connection string takes precedence; the PostgreSQL string is parsed
    /// only when that one is empty.
    /// </summary>
    internal static string GetConnectionStringDisplay()
    {
        if (!string.IsNullOrEmpty(SharedConfig.ConnectionString))
        {
            var sqlServerConnStr = new SqlConnectionStringBuilder(SharedConfig.ConnectionString);
            // The password is replaced with a fixed run of ten asterisks, so its real length is
            // not shown. Without it, the plain-text password would appear on the page.
            if (!string.IsNullOrWhiteSpace(sqlServerConnStr.Password))
                sqlServerConnStr.Password = new string('*', 10);

            // The builder re-serializes the string, so keywords may come back in normalized form
            // rather than exactly as configured.
            return sqlServerConnStr.ToString();
        }
        else
        {
            var connectionStringBuilder = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
            if (!string.IsNullOrWhiteSpace(connectionStringBuilder.Password))
                connectionStringBuilder.Password = new string('*', 10);

            return connectionStringBuilder.ToString();
        }
    }
}
