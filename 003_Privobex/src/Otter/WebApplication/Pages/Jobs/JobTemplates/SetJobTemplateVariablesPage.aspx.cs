/*
 * A modal page that compares the parameters found by analyzing a job template's script with the
 * template's variables, and lets the user bring them in line. Names are matched case-insensitively
 * both ways, giving parameters that have no variable and variables that have no parameter. If the
 * script has no parameters, or the two sets already match, the page only shows an info message.
 * Otherwise it lists both sets as pre-checked checkboxes, and on postback it adds and removes the
 * checked ones in the working template before saving.
 */
using System;
using System.Linq;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using HttpArgumentProvider = Privobex.Web.HttpArgs.HttpArgumentProvider;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[ModalPage]
[CanonicalUrl("/jobs/templates/set-variables")]
[PageTitle("Set Job Template Variables Details")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class SetJobTemplateVariablesPage : JobTemplateEditorPage
{
    public static string BuildUrl(RaftItemId templateId) => HttpArgumentProvider.BuildUrl<SetJobTemplateVariablesPage>(Arg("TemplateId", templateId));

    protected override void CreateChildControls()
    {
        // With no working template there is nothing to edit, so the modal is closed instead of
        // being rendered.
        if (this.WorkingTemplate is null)
        {
            this.CloseModalWindow(true);
            return;
        }

        var script = RaftItems.GetItem(this.WorkingTemplate.JobConfiguration.ScriptId!);
        var scriptInfo = Scripting.GetScriptInfo(script);

        if (!scriptInfo.Parameters.Any())
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("No parameters were found while analyzing \"" + script.Name + "\"; this could mean that the script doesn't require any inputs, or that they were not properly specified in the script."),
                    new P("See ", PrivobexDocsLink.ScriptParameters("Script Parameters Documentation"), " to learn more how to specify parameters so that variables can automatically be detected.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // With parameters Server and Port and variables server and Timeout, this yields Port,
        // because "server" matches "Server" despite the difference in case.
        var missingParams = (
            from p in scriptInfo.Parameters
            where !this.WorkingTemplate.JobVariables.Any(v => String.Equals(v.Name, p.Name, StringComparison.OrdinalIgnoreCase))
            select p
        ).ToList();

        // The same comparison reversed; in that example it yields Timeout.
        var unusedVars = (
            from v in this.WorkingTemplate.JobVariables
            where !scriptInfo.Parameters.Any(p => string.Equals(v.Name, p.Name, StringComparison.OrdinalIgnoreCase))
            select v
        ).ToList();

        if (missingParams.Count == 0 && unusedVars.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    new P("No missing parameters were found while analyzing \"" + script.Name + "\"."),
                    new P("See ", PrivobexDocsLink.ScriptParameters("Script Parameters Documentation"), " to learn more how to specify parameters so that variables can automatically be detected.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            return;
        }

        // Each checkbox list is built in the same order as its source list, so index i in the
        // handler pairs a checkbox with its parameter or variable. All boxes start checked, so
        // submitting without changes applies every change.
        var chkMissingParams = missingParams.Select(p => new AhCheckboxInput { Checked = true, LabelText = p.Name }).ToList();
        var chkUnusedVars = unusedVars.Select(p => new AhCheckboxInput { Checked = true, LabelText = p.Name }).ToList();

        var btnUpdateVars = new PostBackButtonLink(
            "Update Template Variables",
            () =>
            {
                for (var i = 0; i < missingParams.Count; i++)
                {
                    if (chkMissingParams[i].Checked)
                    {
                        // Each new variable is built from the parameter's analyzed info.
                        this.WorkingTemplate.JobVariables.Add(TemplateVariable.FromScriptParameterInfo(missingParams[i]));
                    }
                }

                for (var i = 0; i < unusedVars.Count; i++)
                {
                    if (chkUnusedVars[i].Checked)
                    {
                        // Removes the same variable object that was found unused, taken from the
                        // working template's own list.
                        this.WorkingTemplate.JobVariables.Remove(unusedVars[i]);
                    }
                }

                this.SaveWorkingTemplateAndClose();
            }
        );

        this.MainContent.Add(
            new SlimFormField("Add Missing Parameters as Variables:", from c in chkMissingParams select new Div(c)) { Visible = chkMissingParams.Count > 0 },
            new SlimFormField("Delete Unused Variables:", from v in chkUnusedVars select new Div(v)) { Visible = chkUnusedVars.Count > 0 },
            new ActionButtonContainer(
                btnUpdateVars,
                new CloseModalButtonLink()
            )
        );
    }
}
