/*
 * Lets an administrator edit infrastructure JSON, prefilled with the current configuration, and
 * queue it as a background import. When Import is clicked, the text is parsed and validated, and
 * any exception stops the handler and shows its message in a warning box. Valid input is
 * serialized again to bytes and stored, together with the four option flags, as persisted-object
 * XML in a new execution record. The execution dispatcher is then signalled and the modal
 * redirects to that execution's progress page. The page itself does not change infrastructure;
 * only the queued execution does.
 */
using System;
using System.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.GeneralExecutions;
using Privobex.Otter.Infrastructure;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using UserContext = Privobex.Security.UserContext;

namespace Privobex.Otter.WebApplication.Pages.Administration.Infrastructure;

[ModalPage(Width = 720, Height = 600)]
[PageTitle("Import Infrastructure")]
[CanonicalUrl("/administration/infrastructure/import")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ImportInfrastructurePage : OtterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportInfrastructurePage>();

    protected override void CreateChildControls()
    {
        var model1 = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

        var txtInfrastructure = new SimpleCodeEditor
        {
            Text = model1.ToString(),
            Mode = "json",
            Height = 400,
            DarkMode = Privobex.Otter.Users.UserConfig.DarkMode
        };

        // Delete-missing, dry-run and include-variables start checked, so submitting without
        // changes only logs what would change, deletions included; verbose logging starts
        // unchecked.
        var chkMirror = new AhCheckboxInput
        {
            LabelText = "Delete missing infrastructure",
            Checked = true
        };

        var chkDryRun = new AhCheckboxInput
        {
            LabelText = "Dry-run mode (log only; do not save changes)",
            Checked = true
        };

        var chkIncludeVariables = new AhCheckboxInput
        {
            LabelText = "Include variables",
            Checked = true
        };

        var chkVerbose = new AhCheckboxInput
        {
            LabelText = "Verbose logging (log message even when no change occurs)"
        };

        // Stays hidden until parsing or validation fails.
        var ctlError = new InfoBox(InfoBoxType.Warning) { Visible = false };

        var btnImport = new PostBackButtonLink(
            "Import",
            () =>
            {
                AllInfrastructureJsonModel model;
                byte[] buffer;

                // Parsing and validation share one catch, so a JSON syntax error and a failed
                // import rule both show the same "Validation failed" message with the exception
                // text.
                try
                {
                    // read model from JSON
                    model = AllInfrastructureJsonModel.Import(txtInfrastructure.Text);
                    
                    // validate that it was parsed properly
                    model.ValidateForImport();
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new LiteralHtml(
                        $"Validation failed: {ex.Message}",
                        true
                    ));
                    return;
                }

                // The parsed model is written out rather than the raw editor text, so the
                // execution receives the serializer's output, not exactly what the user typed.
                using (var buffStream = new MemoryStream())
                {
                    model.Write(buffStream);
                    buffer = buffStream.ToArray();
                }

                var exec = new ImportInfrastructureExecution
                {
                    InfrastructureJson = buffer,
                    IncludeVariables = chkIncludeVariables.Checked,
                    Mirror = chkMirror.Checked,
                    DryRun = chkDryRun.Checked,
                    Verbose = chkVerbose.Checked
                };

                var execId = 0;

                using var context = new DB.Context();
                // The returned id is unwrapped with .Value and later used to build the progress
                // page URL; the user name is passed as null when there is no current user context.
                execId = context.Executions_CreateExecution(
                    "G",
                    DateTime.UtcNow,
                    null,
                    "Import Infrastructure",
                    Persistence.SerializeToPersistedObjectXml(exec),
                    null,
                    null,
                    null,
                    UserContext.Current?.UserInfo?.Name
                ).Value;

                // The execution row is created before the executer is signalled, so the dispatcher
                // can find the new execution when it runs.
                OtterServiceMessenger.RunExecuter("Execution Dispatcher");
                this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId));
            }
        );

        this.MainContent.AhControls(
            ctlError,
            new SlimFormField("Options:",
                new Div(chkDryRun),
                new Div(chkMirror),
                new Div(chkIncludeVariables),
                new Div(chkVerbose)
            ),
            txtInfrastructure,
            new ActionButtonContainer(
                btnImport,
                new CloseModalButtonLink()
            )
        );
    }
}
