/*
 * Renders the environments overview page. It shows a banner and the infrastructure sync warning,
 * then the environments table built with a null argument, then an "Add Environment" button that
 * opens the edit page in a modal. The optional ServerId and ServerRoleId query-string values are
 * bound to properties, and BuildUrl can put them into the link.
 */
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Environments
{
    [PageTitle("Environments")]
    [CanonicalUrl("/environments")]
    internal sealed class EnvironmentsOverviewPage : OtterSimplePageBase, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        public static string BuildUrl(int? serverId = null, int? serverRoleId = null) => HttpArgumentProvider.BuildUrl<EnvironmentsOverviewPage>(Arg(nameof(ServerId), serverId), Arg(nameof(ServerRoleId), serverRoleId));
        public void ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            // The add button is visible only when infrastructure sync is disabled and the current
            // user may perform Environments_Manage. In any other case this page offers no way to
            // add an environment.
            this.MainContent.Add(
                new Banner("Environments"),
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new DescendantEnvironmentsTable(null),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditEnvironmentPage.BuildUrl(), "Add Environment")
                    )
                    { Visible = !OtterConfig.InfrastructureSync.Enabled && WebUserContext.CanPerformTask(OtterSecuredTask.Environments_Manage) }
                )
            );
        }
    }
}
