/*
 * Shows a modal form that applies one environment choice and one drift-remediation setting to
 * several servers at once. Server ids come from the query string, and each server's extended row
 * is loaded once, then used both to list the names and to drive the save loop. On Save, every
 * listed server is rewritten inside a single transaction, and the modal then closes.
 */
using System;
using Layout = Privobex.Web.Controls.Layout;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    [ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
    [PageTitle("Bulk Edit Servers")]
    [CanonicalUrl("/servers/bulk-edit")]
    [SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Servers_Manage)]
    internal sealed class BulkEditServersPage : OtterSimplePage
    {

        public static string BuildUrl() => OtterSimplePage.BuildUrlBase<BulkEditServersPage>();

        [QueryStringArgument(IsOptional = true)]
        public int[] Values { get; set; } = new int[0];

        protected override void CreateChildControls()
        {
            // With no ids there is nothing to edit, so only an error is shown and no form is
            // built.
            if (this.Values.Length == 0)
            {
                this.MainContent.Add(InfoBox.Error("No servers were selected."));
                return;
            }

            // The list keeps the order of the query-string ids, so names display and save in that
            // order.
            var servers = this.Values.Select(id => DB.Servers_GetServer(id).Servers_Extended.FirstOrDefault()).ToList();
            var environments = Data.DB.Environments_GetEnvironments();

            // The empty value means no change, and "..." is a sentinel that reveals the
            // multi-select below.
            var ddlSingleEnvironment = new Select2();
            ddlSingleEnvironment.Controls.Add(
                new SimpleHtml.Option("Do not change", ""),
                environments.Select(e => new SimpleHtml.Option(e.Environment_Name, e.Environment_Id.ToString())),
                new SimpleHtml.Option("(multiple environments)", "...")
            );

            var ddlMultipleEnvironments = new Select2(environments.Select(e => new SimpleHtml.Option(e.Environment_Name, e.Environment_Id.ToString())))
            {
                AllowMultiple = true
            };

            // The empty value means no change, and the other codes are stored as the server's
            // drift setting.
            var ddlDriftRemediation = new SimpleHtml.Select(
                new SimpleHtml.Option("Do not change", ""),
                new SimpleHtml.Option("Do not detect drift", "N"),
                new SimpleHtml.Option("Do not remediate (report only)", "V"),
                new SimpleHtml.Option("On-demand or scheduled remediation", "M"),
                new SimpleHtml.Option("Immediately upon detecting drift", "A")
            );

            var btnSave = new ButtonLinks.PostBackButtonLink(
                "Save",
                () =>
                {
                    var newEnvironment = ddlSingleEnvironment.SelectedValue.NullIf("");
                    if (ddlSingleEnvironment.SelectedValue == "...")
                    {
                        // Choosing environments 3 and 5 yields "3,5". Choosing none joins to "",
                        // which NullIf turns into null, the same as "Do not change".
                        newEnvironment = string.Join(",", ddlMultipleEnvironments.SelectedValues).NullIf("");
                    }

                    var newDriftRemediation = ddlDriftRemediation.SelectedValue.NullIf("");

                    // When both fields are left unchanged, no database call is made.
                    if (newEnvironment != null || newDriftRemediation != null)
                    {
                        var fragment = new DB.Context();
                        // Wrapping the loop in one transaction keeps the writes together for all
                        // servers.
                        fragment.BeginTransaction();
                        foreach (var server in servers)
                        {
                            // A null drift choice falls back to the server's current code, because
                            // the call always takes a usage code. Role ids and agent configuration
                            // are passed as null.
                            fragment.Servers_CreateOrUpdateServer(server.Server_Name, newDriftRemediation ?? server.RoutineConfigurationUsage_Code, ServerRoleIds_Csv: null, EnvironmentIds_Csv: newEnvironment, Agent_Configuration: null, null, null, Server_Id: server.Server_Id);
                        }
                        fragment.CommitTransaction();
                    }

                    // The modal closes whether or not anything was saved.
                    this.CloseModalWindow();
                }
            );

            var hideableMultipleEnvironments = new Hideable(new SimpleHtml.Div(ddlMultipleEnvironments));
            // The multi-select is visible only while the single dropdown holds "...".
            hideableMultipleEnvironments.Add(Hideable.ShowIf(ddlSingleEnvironment, "..."));

            this.MainContent.Add(
                new SlimFormField(
                    "Servers to edit:",
                    servers.Select((v, i) => new SimpleHtml.Span(i == 0 ? "" : ", ", v.Server_Name))
                ),
                new SlimFormField(
                    "Set environment:",
                    ddlSingleEnvironment,
                    hideableMultipleEnvironments
                ),
                new SlimFormField(
                    "Configuration drift:",
                    ddlDriftRemediation
                ),
                new Layout.ActionButtonContainer(
                    btnSave,
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }
    }
}
