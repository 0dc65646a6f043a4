/*
 * Renders an administration page that shows the connection, version and configuration details of
 * the SQL Server database as a two-column table. A warning box about the db_owner role is shown
 * unless the server check confirms membership. CreateRows gathers the rows from the database info
 * query, the shared connection string and the assembly version. A nested modal page runs a
 * database statistics update, and the table's auto-update-stats row links to it.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Reflection;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Otter;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages;
using H = Privobex.Web.Controls.SimpleHtml.H2;
using A = Privobex.Web.Controls.SimpleHtml.A;
using Privobex.Security;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database
{
    [CanonicalUrl("/administration/database")]
    [PageTitle("Software & Database Overview Page")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class DatabaseOverviewPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<DatabaseOverviewPage>();

        protected override void CreateChildControls()
        {
            var container = this.MainContent;

            container.Add(
                new OtterAdminBanner(this.Title),
                new ContentContainer(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new H("The BuildMaster Database is missing the db_owner role in SQL Server"),
                        new P("The database user specified in the connection string (or used via integrated authentication) must be a member of the db_owner role."),
                        new P(
                            "See the ",
                            PrivobexDocsLink.DatabaseMonitoringAndMaintenance("Database Monitoring and Maintenance", null),
                            " documentation for more information."
                        )
                    )
                    {
                        // The box is hidden only when the check returns exactly true, so a false
                        // or null result both show the warning; the table's db_owner row makes its
                        // own call to the same check.
                        Visible = DB.CheckSqlServerDbo() != true
                    },
                    new TitledContainer(
                        "Database & Software Details",
                        new AhTable(CreateRows())
                    )
                )
            );
        }

        /// <summary>
        /// This is an iterator, so the info query and the other lookups run only when the table
        /// enumerates the rows, not when CreateRows is called. A null info object shows "unknown"
        /// in each field instead of throwing.
        /// </summary>
        internal static IEnumerable<AhTableRow> CreateRows()
        {
            DatabaseInfo_Extended info = DB.Database_GetInfo();

            // Only the Password key is masked, by replacing each character with an asterisk
            // ("secret" becomes "******"), so the rest of the connection string is shown as
            // stored.
            var connectionString = new SqlConnectionStringBuilder(SharedConfig.ConnectionString);
            if (!string.IsNullOrWhiteSpace(connectionString.Password))
                connectionString.Password = new string('*', connectionString.Password.Length);

            yield return new AhTableRow("Connection String:", connectionString.ToString());
            // The attribute is read from the assembly that holds OtterSimplePage; if it is absent,
            // the conditional access yields null for the cell.
            yield return new AhTableRow("Web UI Version:", typeof(OtterSimplePage).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            yield return new AhTableRow("Database Schema Version:", OtterConfig.Diagnostics.DbVersion ?? "unknown");
            // Server version text can span several lines, so each newline becomes a break tag
            // before the text is wrapped as literal HTML.
            yield return new AhTableRow("SQL Server Version:", new LiteralHtml((info?.ServerVersion_Text ?? "unknown").Replace("\n", "<br />"), false));

            // A null result from the owner check is shown as false, the same way the warning box
            // treats it.
            yield return new AhTableRow(
                "db_owner: ", 
                (bool?)DB.CheckSqlServerDbo() ?? false);
            yield return new AhTableRow("Database Name:", info?.Database_Name ?? "unknown");
            yield return new AhTableRow("Database Collation:", info?.Collation_Name ?? "unknown");

            // This builds text such as "SIMPLE (3)", or "Unknown (-1)" when info is null. Any
            // RecoveryModel other than 3, including null, swaps the plain text for an error block
            // titled "Should be SIMPLE".
            object recoveryModel = $"{info?.RecoveryModelDesc_Text ?? "Unknown"} ({info?.RecoveryModel ?? -1})";
            if (info?.RecoveryModel != 3)
            {
                recoveryModel = new InfoBlock(InfoBlockType.Error, recoveryModel)
                {
                    Solid = false,
                    Title = "Should be SIMPLE"
                };
            }
            yield return new AhTableRow(
                "Database Recovery Model:", 
                recoveryModel
            );

            // Interpolating the bool yields "True" or "False", or "unknown" when the value is
            // null. Anything other than exactly 1, including null, is wrapped in an error block.
            object readCommittedSnapshot = $"{(info?.IsReadCommittedSnapshotOn.HasValue == true ? (object)(info.IsReadCommittedSnapshotOn == 1) : "unknown")}";
            if (info?.IsReadCommittedSnapshotOn != 1)
            {
                readCommittedSnapshot = new InfoBlock(InfoBlockType.Error, readCommittedSnapshot)
                {
                    Solid = false,
                    Title = "Should be True"
                };
            }
            yield return new AhTableRow(
                "Database Read Committed Snapshot:", 
                readCommittedSnapshot
            );
            // This row is never flagged. It adds a modal link to the statistics page next to the
            // True/False/unknown text.
            yield return new AhTableRow(
                "Database Auto Update Stats:", 
                new AhTableCell(
                    $"{(info?.IsAutoUpdateStatsOn.HasValue == true ? (object)(info.IsAutoUpdateStatsOn == 1) : "unknown")} ",
                    AhControls.ToModalLink(new A(UpdateStatisticsPage.BuildUrl(), "[manual update]"))
                )
            );
        }

        /// <summary>
        /// Modal page opened from the auto-update-stats row, limited to the same admin task as the
        /// overview page.
        /// </summary>
        [Privobex.Web.PageFree.ModalPage(Height = 250)]
        [CanonicalUrl("/administration/database/update-statistics")]
        [PageTitle("Update Database Statistics")]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        internal sealed class UpdateStatisticsPage : OtterSimplePage
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdateStatisticsPage>();

            protected override void CreateChildControls()
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information, "This operation may take a while.  Please do not reload this page, this window will close once it has been completed."),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Update Statistics", async () =>
                        {
                            // The modal is closed only after the update completes; if the update
                            // throws, the close call is never reached.
                            await DB.Database_UpdateStatsAsync();
                            this.CloseModalWindow(true);
                        })
                        {
                            Color = ButtonColor.Blue
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
