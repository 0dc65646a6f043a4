/*
 * Accepts edited privilege JSON, checks it, and queues an import execution instead of changing
 * privileges directly. The editor starts with the current export, so an unedited import submits
 * the existing state. On Import the text is deserialized, validated and written back out as bytes.
 * Those bytes, with the mirror and dry-run flags, become a persisted execution record. The
 * dispatcher is then signalled and the modal moves to that execution's progress page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Executions.Security;
using Privobex.Otter.Security;
using Privobex.Otter.Users;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Privileges
{
    [ModalPage]
    [PageTitle("Import Tasks and Permissions")]
    [CanonicalUrl("/administration/security/privileges/import")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class ImportPrivilegesPage : OtterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportPrivilegesPage>();

        protected override async Task CreateChildControlsAsync()
        {
            var roleTasks = await DB.Security_GetRoleTasksAsync();
            var privileges = await DB.Security_GetPrivilegesAsync();            
            // When checked, the import may remove permissions absent from the JSON, per its label.
            // It starts unchecked.
            var chkMirror = new AhCheckboxInput
            {
                LabelText = "Delete missing permissions",
                Checked = false
            };
            // Dry-run starts checked, so by its label a default import only logs.
            var chkDryRun = new AhCheckboxInput
            {
                LabelText = "Dry-run mode (log only; do not save changes)",
                Checked = true
            };

            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var ctlSuccess = new InfoBox(InfoBoxType.Success) { Visible = false };
           
            var txtPrivileges = new SimpleCodeEditor()
            {
                Text = new AllPrivilegesJsonModel(roleTasks, privileges).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true
            };

            this.MainContent.Add(
                ctlError,
                ctlSuccess,
                new SlimFormField("Options:",
                    new Div(chkDryRun),
                    new Div(chkMirror)
                ),
                txtPrivileges,
                new ActionButtonContainer(
                    new PostBackButtonLink("Import", async () =>
                    {
                        AllPrivilegesJsonModel json;
                        using (StringReader reader = new StringReader(txtPrivileges.Text))
                        {
                            using (var jsonReader = new JsonTextReader(reader))
                            {
                                try
                                {
                                    var serializer = new JsonSerializer();
                                    json = serializer.Deserialize<AllPrivilegesJsonModel>(jsonReader);
                                    // If deserialization yields null, as for empty text, this call
                                    // throws and the catch reports it like any other validation
                                    // error.
                                    json.ValidateForImport();
                                }
                                catch (Exception ex)
                                {
                                    // The failure message is shown and the handler returns, so no
                                    // execution is created and the modal stays open.
                                    ctlError.Visible = true;
                                    ctlError.Controls.Add(new LiteralHtml($"Validation failed: {ex.Message}", true));
                                    return;
                                }
                                using (var buffer = new MemoryStream())
                                {
                                    using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
                                    {
                                        // The execution receives the re-serialized model, not the
                                        // raw editor text, so content the model does not bind is
                                        // left out.
                                        json.Write(writer, false);
                                    }
                                    // The bytes are taken after the writer's using block has
                                    // disposed it, so all buffered output is included.
                                    var bytes = buffer.ToArray();
                                    var execution = new ImportPrivilegesExecution
                                    {
                                        PrivilegesJson = bytes,
                                        Mirror = chkMirror.Checked,
                                        DryRun = chkDryRun.Checked
                                    };
                                    // .Value requires the database call to return an id. The
                                    // execution is stored as persisted XML holding the JSON bytes
                                    // and both flags.
                                    int executionId = (await DB.Executions_CreateExecutionAsync("G", DateTime.UtcNow, null, "Import Tasks And Permissions", execution.SerializeToPersistedObjectXml())).Value;

                                    // This signals the execution dispatcher, which picks up the
                                    // new execution.
                                    OtterServiceMessenger.RunExecuter("Execution Dispatcher");
                                    // The modal is pointed at the progress page for the new
                                    // execution id.
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, null));
                                }
                            }
                        }
                        
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
