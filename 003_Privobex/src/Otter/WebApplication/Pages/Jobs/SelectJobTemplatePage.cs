/*
 * Shows a modal pick list of job templates sorted by name. Each item leads to the page for
 * creating an orchestration job from that template, and the item's link carries this page's
 * Scheduled and SelectedPlan values along with the template id. When no templates exist, an info
 * box points to the overview page instead.
 */
using Privobex.Otter.Data;
using System.Linq;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Extensions;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Controls.Jobs;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [ModalPage]
    [PageTitle("Select Job Template")]
    [CanonicalUrl("/job-templates/select")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_ViewHistory)]
    internal sealed class SelectJobTemplatePage : OtterSimplePageBase
    {
        /// <summary>
        /// Scheduled is false when the query string does not supply it.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool Scheduled { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string SelectedPlan { get; set; }

        /// <summary>
        /// The parameters become query arguments named after the properties, so the page built from
        /// this URL gets them back in Scheduled and SelectedPlan.
        /// </summary>
        public static string BuildUrl(bool? scheduled = null, string selectedPlan = null)
        {
            return HttpArgumentProvider.BuildUrl<SelectJobTemplatePage>(Arg("Scheduled", scheduled), Arg("SelectedPlan", selectedPlan));
        }

        protected override void CreateChildControls()
        {
            // Sorting by JobTemplate_Name happens before the conversion, so the pick items appear
            // in alphabetical order.
            var jobTemplates = DB.JobTemplates_GetJobTemplates().OrderBy(t => t.JobTemplate_Name).Select(t => JobTemplate.GetJobTemplate(t)).ToList();

            // Target "_top" opens the overview page in the top-level window rather than inside the
            // modal frame.
            this.MainContent.Add(
                new InfoBox(new P("There are no job templates configured in the system. Visit the ", new A(JobTemplatesOverviewPage.BuildUrl(), "Job Templates page") { Target = "_top" }, " to create one.")) { Visible = !jobTemplates.Any() },
                new PickList(jobTemplates.Select(t =>
                    new PickListItem(
                        CreateOrEditJobPage.BuildUrl(JobTypeCode.Orchestration, scheduled: this.Scheduled, selectedPlan: this.SelectedPlan, templateId: t.TemplateId),
                        t.TemplateName,
                        t.Description
                    )
                )),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
