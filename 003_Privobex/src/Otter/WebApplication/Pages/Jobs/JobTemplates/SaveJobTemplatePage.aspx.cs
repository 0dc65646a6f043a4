/*
 * Confirms and commits edits to a job template, which are held in a working copy kept apart from
 * the stored raft item. With no working template nothing is rendered, and with no changes the
 * request redirects to the template overview. A new template that validates with no errors or
 * warnings is written at once. Otherwise the page shows the validation results and a commit button
 * only when there are no errors, plus a JSON diff for templates that already exist.
 */
using System.Linq;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

[CanonicalUrl("/jobs/templates/save")]
[SecuredTaskRequired(OtterSecuredTask.Jobs_Manage)]
internal sealed class SaveJobTemplatePage : JobTemplateEditorPage
{
    public static string BuildUrl(RaftItemId templateId) => OtterSimplePage.BuildUrlBase<SaveJobTemplatePage>(Arg("TemplateId", templateId));

    protected override void CreateChildControls()
    {
        // Captured in a local so that CommitChanges below writes this same template object, even
        // when it runs later as a postback handler.
        var template = this.WorkingTemplate;
        if (template is null)
            return;

        if (!this.WorkingTemplateChanged)
        {
            this.Context.Response.Redirect(JobTemplateOverviewPage.BuildUrl(this.TemplateId));
            return;
        }

        var result = this.WorkingTemplate.ValidateTemplate();

        // Only a template with no stored copy can skip confirmation, since an existing one always
        // gets the diff review; for example, a new template with one warning still lands on this
        // page.
        if (!this.RaftTemplateInfo.Exists && !result.Errors.Any() && !result.Warnings.Any())
        {
            CommitChanges();
            return;
        }

        this.Title = this.TemplateId.ItemName + " Job Template";
        this.MainContent.Add(
            CreatePageBanner(this.Title),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Info,
                    new H2("There are unsaved changes to the " + this.TemplateId.ItemName + " job template."),
                    new P("A job template may be created with warnings, but it will likely cause problems and unexpected behaviors.") { Visible = result.Warnings.Any() },
                    new ActionButtonContainer(
                        new ButtonLink { InnerText = "Continue Editing", Class = "button solid grey", Href = JobTemplateOverviewPage.BuildUrl(this.TemplateId) },
                        new PostBackButtonLink("Commit Changes" + (result.Warnings.Any() ? " Anyways" : ""), CommitChanges)
                    )
                )
                {
                    // The commit box is hidden whenever any error exists, so errors leave only the
                    // Fix Errors route back to the editor.
                    Visible = !result.Errors.Any()
                },
                new InfoBox(
                    InfoBoxType.Error,
                    new H2("Cannot save pipeline " + this.TemplateId.ItemName + " due to errors."),
                    new Ul(from e in result.Errors select new Li(e)),
                    new ActionButtonContainer(new ButtonLink { InnerText = "Fix Errors", Class = "button solid grey", Href = JobTemplateOverviewPage.BuildUrl(this.TemplateId) })
                )
                {
                    Visible = result.Errors.Any()
                },
                new TitledContainer("Warnings", new Ul(from e in result.Warnings select new Li(e))) { Visible = result.Warnings.Any() },
                this.GetDifferences()
            )
        );

        // The item is written before the working file is deleted, so if the write throws, the
        // working copy is kept; the redirect then leaves the page.
        void CommitChanges()
        {
            RaftItems.WriteItem(this.TemplateId, template.ToJson());
            DeleteWorkingFile(this.TemplateId.ToString());
            this.Context.Response.Redirect(JobTemplateOverviewPage.BuildUrl(this.TemplateId));
        }
    }

    private ISimpleControl GetDifferences()
    {
        // A template with no stored copy has nothing to compare against, so an empty literal takes
        // the place of the diff section.
        if (!this.RaftTemplateInfo.Exists)
            return new LiteralHtml();

        var savedTemplate = this.RaftTemplateInfo.JobTemplate;
        var savedJson = savedTemplate.ToJson();
        var workingJson = this.WorkingTemplate.ToJson();

        // The saved JSON is passed first and the working JSON second, and the editor follows the
        // user's dark mode setting.
        return new TitledContainer("Review Unsaved Changes", new Div(new MonacoDiffEditor(savedJson, workingJson) { DarkMode = this.IsDarkModeEnabled }));
    }
}
