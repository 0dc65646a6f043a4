/*
 * Shows a modal form with two required text boxes, a name and a multi-line configuration XML,
 * filled from the host looked up by the optional HostId query-string argument. Save passes both
 * texts and the same HostId to one database call, then closes the modal window. Close leaves
 * without saving.
 */
using Privobex.Otter.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web.UI.WebControls;

namespace Privobex.Otter.WebApplication.Pages.Hosts
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [PageTitle("Create Host")]
    [CanonicalUrl("/hosts/edit")]
    internal sealed class CreateOrUpdateHostPage : OtterPageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? HostId { get; set; }

        public static string BuildUrl(int? hostId = null) => HttpArgumentProvider.BuildUrl<CreateOrUpdateHostPage>(PrivobexPageBase.Arg(nameof(HostId), hostId));

        protected override void CreateChildControls()
        {
            // When no host comes back, the null-conditional reads below leave both boxes empty.
            var host = DB.Hosts_GetHost(this.HostId);

            var txtHostName = new ValidatingTextBox { Required = true, Text = host?.Host_Name };
            var txtHostConfiguration = new ValidatingTextBox { Required = true, Text = host?.Host_Configuration, TextMode = TextBoxMode.MultiLine, Rows = 5 };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            // The handler reads the text boxes when Save is clicked, so it uses the submitted
            // values rather than the ones filled in here. A null HostId is passed through
            // unchanged.
            btnSave.Click += () =>
            {
                DB.Hosts_CreateOrUpdateHost(txtHostName.Text, txtHostConfiguration.Text, this.HostId);
                this.CloseModalWindow();
            };

            this.MainContent.Add(
                new SlimFormField("Name:", txtHostName),
                new SlimFormField("Configuration XML:", txtHostConfiguration),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink { InnerText = "Close" })
            );
        }
    }
}
