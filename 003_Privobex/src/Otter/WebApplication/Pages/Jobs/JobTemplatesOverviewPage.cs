/*
 * Renders the job templates list page from the database. It checks the rafts to decide whether
 * plan names should show their raft, loads every job template, and builds a table with one row per
 * template. Each row links to the edit, run and delete pages, and a placeholder row appears when
 * there are no templates. BuildTable serves both the full page build in CreateChildControls and
 * the partial re-render in PartialRender, so each call reads the database again.
 */
using System;
using System.Linq;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Otter.Extensions;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.Otter.Data.Domains;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Controls.Tabs;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [CanonicalUrl("/job-templates")]
    [PageTitle("Job Templates")]
    [SecuredTaskRequired(OtterSecuredTask.Jobs_ViewHistory)]
    internal sealed class JobTemplatesOverviewPage : OtterSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int Count { get; set; } = 25;

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<JobTemplatesOverviewPage>();

        private Element BuildTable()
        {
            // Raft names stay in plan labels unless the check below finds that the only usable
            // raft is the default one.
            bool includeRaftName = true;

            // Pipeline rafts and rafts restricted to pipeline rafts are left out, so only rafts a
            // job plan could run in decide the labelling.
            var rafts = DB.Rafts_GetRafts()
                .Where(r => !r.IsPipelineRaft() && !r.RestrictToPipelineRafts_Indicator)
                .ToList();
            // For example, a single remaining raft named RaftRepository.DefaultName hides raft
            // names. Two rafts, or zero rafts (Count 0), keep them.
            if (rafts.Count == 1 && rafts[0].Raft_Name == RaftRepository.DefaultName)
            {
                includeRaftName = false;
            }

            // Materialising the list means the row projection and the later Any() check work on
            // the same converted templates.
            var jobTemplates = DB.JobTemplates_GetJobTemplates().Select(t => JobTemplate.GetJobTemplate(t)).ToList();

            // The header has five cells, and every data row supplies five cells to match: link,
            // plan, job name, trigger URL and actions.
            return new StyledTable(
               new StyledTableHeaderRow("Template Name", "Plan", "Job Name", "Trigger URL", ""),
               jobTemplates.Select(t => new StyledTableRow(
                   new ModalHyperLink(CreateOrEditJobTemplatePage.BuildUrl(t.TemplateId), t.TemplateName),
                   Controls.Jobs.Plan.TryParse(t.PlanName, includeRaftName),
                   t.JobName,
                   new Span(t.AllowUrlTrigger ? (object)new Span(JobTriggerHandler.BuildUrl(t.TemplateName)) : new I("not triggerable")) { Style = "font-size: 75%;" },
                   new ActionButtonContainer(
                       new ModalHyperLink(CreateOrEditJobPage.BuildUrl(JobTypeCode.Orchestration, templateId: t.TemplateId), "") { Class = "icon run", Attributes = { { "title", "Create orchestration job to execute this plan..." } } },
                       new SmallDeleteButton(DeleteJobTemplatePage.BuildUrl(t.TemplateId))
                   )
               )),
               new StyledTableRow(new StyledTableCell("There are no job templates that match the specified criteria.") { ColumnSpan = 5 })
               {
                   // This row spans all five columns and shows only when the template list is
                   // empty.
                   Visible = !jobTemplates.Any()
               }
            )
            { ID = "job-templates" };
        }

        /// <summary>
        /// The data argument is not used; the table is rebuilt from the database and written
        /// directly.
        /// </summary>
        protected override void PartialRender(SlimHtmlTextWriter writer, string data) => this.BuildTable().WriteHtml(writer);
        protected override void CreateChildControls()
        {
            // The picker's entries are 25 (built with an empty second argument), 100, 250, 500 and
            // 1000. The same picker object is given to both the filter and the banner below.
            var countPicker = new Select(
                new Option("25", ""),
                from i in new[] { 100, 250, 500, 1000 }
                select new Option(i.ToString())
            );

            // One table instance is shared by the filter in the head and the main content, so both
            // refer to the same element.
            var table = this.BuildTable();

            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "Count", countPicker }
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    this.Title,
                    new BannerSection("Count:", countPicker)
                ),
                new ContentContainer(
                    new JobTabs(JobTabs.SelectedTab.Templates),
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateOrEditJobTemplatePage.BuildUrl(), "Create Job Template")
                    )
                )
            );
        }
    }
}
