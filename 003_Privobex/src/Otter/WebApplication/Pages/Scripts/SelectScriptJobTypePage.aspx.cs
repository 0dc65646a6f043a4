/*
 * Shows a modal pick list of three ways to use the script given by ScriptId. The choices are an
 * ad-hoc job, a recurring job and a job template. Each choice links to a job-creation page and
 * passes the same script id. Onboarding controls are rendered above the list, and a close button
 * is rendered below it.
 */
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Web;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    [PageTitle("Run Script")]
    [CanonicalUrl("/scripts/select-job-type")]
    [ModalPage]
    internal sealed class SelectScriptJobTypePage : OtterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(RaftItemId scriptId) => HttpArgumentProvider.BuildUrl<SelectScriptJobTypePage>(SimplePageBase.Arg("ScriptId", scriptId));

        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId { get; set; }

        protected override void CreateChildControls()
        {
            // Both job entries go to CreateAdHocJobPage, and its boolean argument separates them:
            // false gives the ad-hoc job and true gives the recurring one. The template entry uses
            // CreateJobTemplatePage instead.
            this.MainContent.Add(
                new OnboardingUtil(this).CreateOnboardingControls(),
                new PickList(
                    new PickListItem(CreateAdHocJobPage.BuildUrl(this.ScriptId, false), "Run as Ad-hoc Job", "Run script now (or in the future) against a set of servers."),
                    new PickListItem(CreateAdHocJobPage.BuildUrl(this.ScriptId, true), "Create a Recurring Job", "Create a recurring job to run on a schedule (hourly, daily, etc.) you specify."),
                    new PickListItem(CreateJobTemplatePage.BuildUrl(this.ScriptId), "Create a Job Template", "Define variable prompts and pre-selected server targeting to create jobs that run this script.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// The body is empty, so this page adds no privilege condition of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
