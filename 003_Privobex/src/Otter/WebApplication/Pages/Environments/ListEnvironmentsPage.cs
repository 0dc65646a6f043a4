/*
 * Lists every environment under a banner and the infrastructure sync warning. An Add Environment
 * button opens EditEnvironmentPage in add mode, and a DescendantEnvironmentsTable is built with a
 * null root. Optional ServerId, ServerRoleId and Status query arguments are declared as
 * properties.
 */
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Environments
{
    [PageTitle("Environments")]
    [CanonicalUrl("/environments")]
    internal sealed class ListEnvironmentsPage : OtterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        /// <summary>
        /// Only ServerId and ServerRoleId can be set from here; Status has no parameter.
        /// </summary>
        public static string BuildUrl(int? serverId = null, int? serverRoleId = null)
        {
            return HttpArgumentProvider.BuildUrl<ListEnvironmentsPage>(Arg("ServerId", serverId), Arg("ServerRoleId", serverRoleId));
        }

        public void ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Banner("Environments"),
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),

                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditEnvironmentPage.BuildUrl(), "Add Environment")
                    )
                    {
                        // This uses the same pair of conditions that hides the edit link on the
                        // details page, so adding and editing are offered together or not at all.
                        Visible = !OtterConfig.InfrastructureSync.Enabled && WebUserContext.CanPerformTask(OtterSecuredTask.Environments_Manage)
                    },

                    new BorderBox(new DescendantEnvironmentsTable(null))
                )
            );
        }
    }
}
