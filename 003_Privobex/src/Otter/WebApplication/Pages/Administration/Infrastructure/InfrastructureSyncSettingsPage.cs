/*
 * Edits the settings for automatic infrastructure synchronization: an enabled flag, a dry-run
 * flag, and the secure resource that names the remote instance. The dropdown lists only secure
 * resources of the two types in the filter. When none exist, the dropdown is hidden and an error
 * box linking to the secure-resource list is shown instead. Save writes the three values directly
 * to configuration and closes the modal. If sync is enabled without dry run, the current
 * infrastructure is first backed up to a timestamped JSON file, and an exception during that
 * backup stops the save before any setting is written.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.Extensions.SecureResources;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Infrastructure
{
    [ModalPage(Width = 600, Height = 400)]
    [PageTitle("Automatic Infrastructure Sync Settings")]
    [CanonicalUrl("/administration/infrastructure/sync-settings")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class InfrastructureSyncSettingsPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InfrastructureSyncSettingsPage>();

        protected override void CreateChildControls()
        {
            // Each option uses the resource name as both its text and its value, and the
            // configured name is stored and selected by that same value.
            var ddlResources = new Select(
                SDK.GetSecureResources()
                .Where(c => c.InstanceType == typeof(BuildMasterSecureResource) || c.InstanceType == typeof(OtterSecureResource))
                .Select(c => new Option(c.Name, c.Name))
            )
            {
                SelectedValue = OtterConfig.InfrastructureSync.SecureResourceName
            };

            var chkEnabled = new AhCheckboxInput
            {
                LabelText = "Enabled - automatically synchronize infrastructure from an external BuildMaster/Otter host",
                Checked = OtterConfig.InfrastructureSync.Enabled
            };

            var chkDryRun = new AhCheckboxInput
            {
                LabelText = "Enabled - do not save any changes during synchronization",
                Checked = OtterConfig.InfrastructureSync.DryRun
            };

            var ctlError = new InfoBox(InfoBoxType.Warning) { Visible = false };

            var btnImport = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // The backup runs on every save where sync is enabled and dry run is off, not
                    // only when sync is first switched on, so saving twice creates two backups.
                    if (chkEnabled.Checked && !chkDryRun.Checked)
                    {
                        // backup infrastructure when enabling
                        BackupInfrastructure();
                    }
                    OtterConfig.InfrastructureSync.Enabled = chkEnabled.Checked;
                    OtterConfig.InfrastructureSync.DryRun = chkDryRun.Checked;
                    // The resource name is saved even when sync is disabled, so it is still
                    // selected when the dialog is reopened.
                    OtterConfig.InfrastructureSync.SecureResourceName = ddlResources.SelectedValue;
                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.AhControls(
                ctlError,
                InfoBox.Info(
                    new P(
                        "Infrastructure Synchronization will connect this Otter instance to either a BuildMaster or Otter instance, pull configuration from that instance, and updates the infrastructure configuration as needed. See our",
                        PrivobexDocsLink.InfrastructureSync("Infrastructure Synchronization Documentation"),
                        " to learn more."
                    )
                ),
                new SlimFormField("Automatic sync:",
                    chkEnabled
                ),
                new SlimFormField("Instance to sync:",
                    new Div(ddlResources) { Visible = ddlResources.Items.Count > 0 },
                    new InfoBox(
                        "A BuildMaster or Otter ",
                        new A(ListSecureResourcesPage.BuildUrl(), "secure resource") { Target = "_top" },
                        " is required."
                    ) { Visible = ddlResources.Items.Count == 0, BoxType = InfoBoxType.Error }
                ),
                new SlimFormField("Dry run mode:",
                    chkDryRun
                ),
                new ActionButtonContainer(
                    btnImport,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Writes the current infrastructure JSON to an Otter-Backup/Infrastructure folder under
        /// the default execution working directory, creating the folder when it is missing.
        /// </summary>
        private static void BackupInfrastructure()
        {
            var backupDirectory = PathEx.Combine(OtterConfig.Execution.DefaultWorkingDirectory, "Otter-Backup", "Infrastructure");
            DirectoryEx.Create(backupDirectory);
            // The file name uses local time down to the second, in year-month-day-hourminutesecond
            // form, so two backups in the same second share one name and FileMode.Create
            // overwrites the first.
            var filePath = PathEx.Combine(backupDirectory, DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + ".json");
            // No other handle may share the file while it is written, and the using declaration
            // closes it when the method returns, after the model is written.
            using var file = FileEx.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

            var model = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
            model.Write(file);
        }
    }
}
