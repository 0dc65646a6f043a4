/*
 * Shows a modal list of two job kinds to choose from, each linking to the page that starts that
 * kind of job. The nested orchestration page creates no job itself. It shows a warning that points
 * the user to the script list to schedule a recurring run, plus a button that closes the modal.
 */
using System.Collections.Generic;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    [ModalPage]
    [PageTitle("Select Job Type")]
    [CanonicalUrl("/jobs/select-type")]
    internal sealed class SelectJobTypePage : OtterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectJobTypePage>();

        protected override void CreateChildControls()
        {
            // The onboarding controls are added to the main content before the pick list, so they
            // render above the choices.
            var onboarding = new OnboardingUtil(this).CreateOnboardingControls();

            this.MainContent.Add(
                onboarding,
                new PickList(CreateItems())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// The items are yielded lazily, in display order. Each carries a target URL, a title and a
        /// one-line description.
        /// </summary>
        internal static IEnumerable<PickListItem> CreateItems()
        {
            yield return new PickListItem(CreateOrchestrationJobPage.BuildUrl(true), "Run Script on a Recurring Basis", "Select a script to run once or on a recurring basis against a set of servers.");
            yield return new PickListItem(CreateRecurringRemediationJobPage.BuildUrl(), "Remediate Drift on a Recurring Basis", "Ensure the specified set of servers meet their desired state of configuration.");
        }

        [ModalPage]
        [CanonicalUrl("/jobs/create-orchestration")]
        internal sealed class CreateOrchestrationJobPage : OtterSimplePage, IPrivilegesValidator
        {
            public static string BuildUrl(bool useWizard) => OtterSimplePage.BuildUrlBase<CreateOrchestrationJobPage>();

            protected override void CreateChildControls()
            {
                // The link opens in a new tab, so the modal stays open while the user follows the
                // instructions.
                this.MainContent.Add(
                    InfoBox.Warning("To create a recurring job, navigate to the ", new A(ListScriptsPage.BuildUrl(), "List Scripts Page") { Target = "_blank" }, " and click the \"green play button\" next to the script, then select run as a recurring job."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }
    }
}
