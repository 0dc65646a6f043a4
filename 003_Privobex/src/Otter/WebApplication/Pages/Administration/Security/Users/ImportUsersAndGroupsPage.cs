/*
 * Lets an administrator edit the JSON of built-in users and groups, starting from the current
 * data, and queue it as an import execution. On Import, the editor text is deserialized and
 * validated, and any exception shows its message in the error box and stops. A valid model is
 * written back out as compact UTF-8 bytes and packed into an ImportUsersAndGroupsExecution along
 * with the mirror and dry-run choices. That object is persisted as XML in a new execution record,
 * the dispatcher is signalled, and the modal closes onto the execution's progress page. The page
 * itself never writes users.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Otter.Data;
using Privobex.Otter.Executions.Security;
using Privobex.Security;
using Privobex.Otter.Security;
using Privobex.Otter.Users;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Users
{
    [CanonicalUrl("/administration/security/users/import")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [ModalPage]
    [PageTitle("Import Users And Groups")]
    internal sealed class ImportUsersAndGroupsPage : OtterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ImportUsersAndGroupsPage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            // Off by default, so an import only adds or updates unless deletion is chosen.
            var chkMirror = new AhCheckboxInput
            {
                LabelText = "Delete missing users and groups",
                Checked = false
            };
            // On by default, so an unchanged submit only logs what would happen.
            var chkDryRun = new AhCheckboxInput
            {
                LabelText = "Dry-run mode (log only; do not save changes)",
                Checked = true
            };

            // Unlike the export view this editor is not read-only; the Import handler reads the
            // edited text back from txtUsers.Text on postback.
            var txtUsers = new SimpleCodeEditor
            {
                Text = new AllUsersJsonModel(
                    users: await DB.Users_GetUsersAsync(),
                    userGroups: await DB.Users_GetUserGroupsAsync(),
                    groups: await DB.Users_GetGroupsAsync()
                ).ToString(),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = UserConfig.DarkMode,
                ShowLineNumbers = true
            };

            
            // Stays hidden until a deserialization or validation failure sets Visible and adds the
            // message.
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };
            var ctlMessage = new InfoBox(InfoBoxType.Warning) { Visible = false };



            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, $"This only includes users and groups for the Built-In user directory."),
                ctlError,
                ctlMessage,
                new SlimFormField(
                    (LiteralHtml)"Options:",
                    new Div(chkDryRun),
                    new Div(chkMirror)
                ),
                txtUsers,
                new ActionButtonContainer(
                    new PostBackButtonLink("Import", async () =>
                    {
                        // Assigned only after validation succeeds; the early return in the catch
                        // leaves the handler before any execution is created.
                        byte[] json;
                        using (var textReader = new StringReader(txtUsers.Text))
                        using (var jtr = new JsonTextReader(textReader))
                        {
                            var serializer = new JsonSerializer();
                            AllUsersJsonModel model;
                            try
                            {
                                // Empty text makes Deserialize return null, so the following
                                // ValidateForImport call throws and ends up in the same catch as
                                // malformed JSON.
                                model = serializer.Deserialize<AllUsersJsonModel>(jtr);
                                model.ValidateForImport();
                            }
                            catch (System.Exception ex)
                            {
                                ctlError.Visible = true;
                                ctlError.Controls.Add(new LiteralHtml("Validation failed: " + ex.Message, true));
                                return;
                            }

                            // Writing the model back out, rather than storing the raw editor text,
                            // keeps only what the model read, in unindented form.
                            using (var buffer = new MemoryStream())
                            {
                                using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, leaveOpen: true))
                                {
                                    model.Write(writer, indent: false);
                                }
                                // Runs after the writer's disposal has flushed, so the array holds
                                // the complete JSON.
                                json = buffer.ToArray();
                            }
                        }

                        var exec = new ImportUsersAndGroupsExecution
                        {
                            UsersJson = json,
                            Mirror = chkMirror.Checked,
                            DryRun = chkDryRun.Checked
                        };

                        // The execution settings are stored as persisted-object XML inside the new
                        // record.
                        var execId = await Privobex.Otter.Data.DB.Executions_CreateExecutionAsync(
                            "G",
                            System.DateTime.UtcNow,
                            null,
                            "Import Users And Groups",
                            Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(exec)
                        );
                        // Signalled only after the record exists, so the dispatcher can find the
                        // queued execution.
                        OtterServiceMessenger.RunExecuter("Execution Dispatcher");
                        // The new record's id builds the progress page URL that the modal
                        // redirects to.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(execId.Value));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
