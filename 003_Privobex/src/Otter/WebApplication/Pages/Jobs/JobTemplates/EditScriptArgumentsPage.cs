/*
 * A modal page that edits the command-line argument string passed to a job template's script, and
 * whether jobs created from the template may supply their own arguments. It works on the base
 * class's working copy of the template. If the script's language does not declare command-line
 * parameter usage, it shows an error with only a close button instead of the form. On save it
 * writes the trimmed arguments and the override flag into the working copy, then stores that copy
 * and closes the modal.
 */
using Privobex.Extensibility.ScriptLanguages;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
[ModalPage]
    [CanonicalUrl("/jobs/templates/edit-arguments")]
    [PageTitle("Edit Script Arguments")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class EditScriptArgumentsPage : JobTemplateEditorPage
    {
        /// <summary>
        /// The TemplateId argument name matches the base class's TemplateId property, which is
        /// bound from the query string when the page loads.
        /// </summary>
        public static string BuildUrl(RaftItemId templateId)
        {
            return HttpArgumentProvider.BuildUrl<EditScriptArgumentsPage>(Arg("TemplateId", templateId));
        }
        protected override void CreateChildControls()
        {
            // WorkingTemplate is null whenever loading throws, because the base class returns null
            // on any exception, so there is nothing to edit.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            // ScriptInfo is null when the template has no script id or the id is not a Script
            // item; the message then reads "<unknown>".
            var language = this.ScriptInfo?.Language;
            if (language == null || !language.ParameterUsage.HasFlag(ScriptParameterUsage.CommandLine))
            {
                this.MainContent.Add(
                    InfoBox.Error((language?.LanguageName ?? "<unknown>") + " scripts do not support Command-line arguments."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var txtArgumentsFormat = new AhTextInput
            {
                Placeholder = "e.g., -action=DO_DEPLOY -target=$Target -ipAddr=$ServerAddress",
                Value = this.WorkingTemplate.JobConfiguration.Arguments
            };

            var chkOverrideArguments = new AhCheckboxInput("Allow arguments to be specified when creating a job")
            {
                Checked = this.WorkingTemplate.TemplateUsage.HasFlag(JobTemplateUsage.AllowArgumentOverride)
            };

            var btnSave = new PostBackButtonLink(
                "Update Script Arguments",
                () =>
                {
                    // Trimming before NullIf makes whitespace-only input such as "   " store null
                    // rather than an empty string.
                    this.WorkingTemplate.JobConfiguration.Arguments = txtArgumentsFormat.Value.Trim().NullIf(string.Empty);

                    // Only the AllowArgumentOverride bit is set or cleared, so other usage flags
                    // on the template are kept as they are.
                    if (chkOverrideArguments.Checked)
                        this.WorkingTemplate.TemplateUsage |= JobTemplateUsage.AllowArgumentOverride;
                    else
                        this.WorkingTemplate.TemplateUsage &= ~JobTemplateUsage.AllowArgumentOverride;

                    // This writes the temporary working file, not the raft.
                    this.SaveWorkingTemplateAndClose();
                }
            );

            // language is non-null here because of the early return above.
            this.MainContent.Add(
                InfoBox.Info(
                    language.LanguageName + " scripts are often executed with an arguments string from the command line. You can specify these arguments using variables from the job template. See ",
                    PrivobexDocsLink.ScriptParameters("Script Parameters Documentation"),
                    " to learn more."
                ),
                new SlimFormField("Script:", this.WorkingTemplate.JobConfiguration.ScriptId.ItemName),
                new SlimFormField("Arguments:", txtArgumentsFormat),
                new SlimFormField("Options:", chkOverrideArguments),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
