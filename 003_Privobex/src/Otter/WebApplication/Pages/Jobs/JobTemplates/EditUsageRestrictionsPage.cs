/*
 * A modal page that edits how a job template may be used. It covers whether jobs can be created
 * from the API or the user interface, which template settings a job may override, and an optional
 * API key restriction. Each checkbox is tied to one JobTemplateUsage flag. On save, each flag is
 * set or cleared on the working copy and the key text is stored before the copy is saved. The API
 * key field and the variables-override checkbox are shown only while the API checkbox is checked.
 * The save handler reads them whether or not they are visible.
 */
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates
{
[ModalPage(MinimumHeight = 450, MinimumWidth = 650)]
    [CanonicalUrl("/jobs/templates/edit-usage")]
    [PageTitle("Edit Usage Restrictions")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
    internal sealed class EditUsageRestrictionsPage : JobTemplateEditorPage
    {
        public static string BuildUrl(RaftItemId templateId)
        {
            return HttpArgumentProvider.BuildUrl<EditUsageRestrictionsPage>(Arg("TemplateId", templateId));
        }
        protected override void CreateChildControls()
        {
            // A null working copy means loading failed, so the modal closes instead of building a
            // form.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            var chkOverrideTargeting = new AhCheckboxInput("Allow server targeting to be specified when creating a job")
            {
                Checked = this.WorkingTemplate.TemplateUsage.HasFlag(JobTemplateUsage.AllowTargetingOverride)
            };

            var chkOverrideVariables = new AhCheckboxInput("Allow new variables when creating a job (API only)")
            {
                Checked = this.WorkingTemplate.TemplateUsage.HasFlag(JobTemplateUsage.AllowVariablesOverride)
            };

            var chkManualTrigger = new AhCheckboxInput("Allow creating jobs from user interface")
            {
                Checked = this.WorkingTemplate.TemplateUsage.HasFlag(JobTemplateUsage.Manual)
            };

            var chkApiTrigger = new AhCheckboxInput("Allow creating jobs from API")
            {
                Checked = this.WorkingTemplate.TemplateUsage.HasFlag(JobTemplateUsage.Api)
            };

            // The suggestions list the text of every API key in the database. The typed value and
            // context passed to the callback are ignored, so nothing is filtered by input.
            var txtApiKey = new AhTextInput
            {
                Placeholder = "Any API Key that can trigger jobs",
                Value = this.WorkingTemplate.RestrictToApiKey,
                GetAutoCompleteValues = (val, ctx) => DB.ApiKeys_GetApiKeys()
                    .Select(k => k.ApiKey_Text)
                    .ToAsyncEnumerable()
            };

            var btnSave = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    // Each block below toggles exactly one bit. For example, a template with
                    // Manual and Api, saved with the API box unchecked, keeps Manual and loses
                    // Api.
                    if (chkOverrideTargeting.Checked)
                        this.WorkingTemplate.TemplateUsage |= JobTemplateUsage.AllowTargetingOverride;
                    else
                        this.WorkingTemplate.TemplateUsage &= ~JobTemplateUsage.AllowTargetingOverride;

                    if (chkOverrideVariables.Checked)
                        this.WorkingTemplate.TemplateUsage |= JobTemplateUsage.AllowVariablesOverride;
                    else
                        this.WorkingTemplate.TemplateUsage &= ~JobTemplateUsage.AllowVariablesOverride;

                    if (chkApiTrigger.Checked)
                        this.WorkingTemplate.TemplateUsage |= JobTemplateUsage.Api;
                    else
                        this.WorkingTemplate.TemplateUsage &= ~JobTemplateUsage.Api;

                    if (chkManualTrigger.Checked)
                        this.WorkingTemplate.TemplateUsage |= JobTemplateUsage.Manual;
                    else
                        this.WorkingTemplate.TemplateUsage &= ~JobTemplateUsage.Manual;

                    // Unlike the script arguments page, the key is not trimmed; only an exactly
                    // empty value becomes null.
                    this.WorkingTemplate.RestrictToApiKey = txtApiKey.Value.NullIf(string.Empty);


                    this.SaveWorkingTemplateAndClose();
                }
            );

            // ShowIf ties visibility to the API checkbox's checked state, so the key field and the
            // variables override appear only for API-enabled templates.
            this.MainContent.Add(
                new SlimFormField(
                    Ht.Literal("Template Usage:"),
                    new Div(chkApiTrigger),
                    new Div(chkManualTrigger)
                ),
                new Hideable(
                    new SlimFormField(
                        Ht.Literal("Restrict to API key:"),
                        txtApiKey
                    )
                ) { Hideable.ShowIf(chkApiTrigger, "checked") },
                new SlimFormField(
                    Ht.Literal("Template overrides:"),
                    new Div(chkOverrideTargeting),
                    new Hideable(
                        new Div(chkOverrideVariables)
                    ){ Hideable.ShowIf(chkApiTrigger, "checked") }
                ),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
