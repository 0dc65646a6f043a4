/*
 * Modal page that confirms deleting one host, identified by the HostId query argument. Delete
 * posts back, removes the host and closes the modal, while Cancel just closes it.
 */
using System.Web.UI;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Otter.Data;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Hosts
{
    [ModalPage]
    [PageTitle("Delete Host")]
    [CanonicalUrl("/hosts/delete")]
    internal sealed class DeleteHostPage : OtterPageBase
    {
        [QueryStringArgument]
        public int HostId { get; set; }

        /// <summary>
        /// The argument is named "HostId" to match the bound property, even though the parameter is
        /// called serverId.
        /// </summary>
        public static string BuildUrl(int serverId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteHostPage>(PrivobexPageBase.Arg("HostId", serverId));
        }

        protected override void CreateChildControls()
        {
            var btnDelete = new PostBackButtonLink() { InnerText = "Delete Host" };
            // Runs on postback, when HostId has already been bound from the query string.
            btnDelete.Click += () =>
            {
                DB.Hosts_DeleteHost(HostId);
                this.CloseModalWindow();
            };
            base.MainContent.Add(new Control[] {
                InfoBox.Warning(
                    new SimpleHtml.P("Deleting a server host will remove it completely from Otter, and may cause operation failures.")
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink() { InnerText = "Cancel" }
                )
            });
        }
    }
}
