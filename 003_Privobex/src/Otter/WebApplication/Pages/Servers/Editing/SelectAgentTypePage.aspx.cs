/*
 * Modal picker that lists the ways Otter can reach a server. Each choice links to the matching
 * edit page and carries the same ServerId. Some choices are shown only under conditions checked
 * while the page builds its controls.
 */
using System.Linq;
using Privobex.Documentation;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing
{
    /// <summary>
    /// The minimum modal size leaves room for the info box and up to five pick items.
    /// </summary>
    [PageTitle("Select Agent/Communication Type")]
    [CanonicalUrl("/servers/select-agent")]
    [ModalPage(MinimumHeight = 450, MinimumWidth = 640)]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class SelectAgentTypePage : OtterSimplePage
    {
        /// <summary>
        /// When null, the agent pages are opened without a server ID.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool? Create { get; set; }

        /// <summary>
        /// Both arguments are optional and are forwarded as the ServerId and Create query
        /// arguments.
        /// </summary>
        public static string BuildUrl(int? serverId = null, bool? create = null) => HttpArgumentProvider.BuildUrl<SelectAgentTypePage>(Arg(nameof(ServerId), serverId), Arg(nameof(Create), create));

        protected override void CreateChildControls()
        {
            // PowerShell is hidden on Linux, and the listener choice appears only when
            // OtterConfig.Agents.ListenerEnabled is set. The localhost choice appears only when
            // looking up the name "localhost" returns no server, which costs one database query on
            // every render. SSH and the push agent are always listed.
            this.MainContent.Add(
                InfoBox.Info(
                    "Otter can communicate with servers that have the ",
                    PrivobexDocsLink.PrivobexAgent("Privobex Agent"),
                    " installed, or use \"agent-less\" communication with PowerShell remoting and SSH.  See the ",
                    PrivobexDocsLink.Agents("Agents Documentation"),
                    " to learn more how to prepare your servers so that Otter can connect."
                ),
                new PickList(
                    new PickListItem(
                        EditPrivobexPushAgentPage.BuildUrl(this.ServerId),
                        "Privobex Agent",
                        "Connects to an Privobex Agent that is installed and listening on a remote server."
                    ),
                    new PickListItem(EditPowerShellAgentPage.BuildUrl(this.ServerId), "PowerShell", "Connect to the remote server using PowerShell remoting.")
                    {
                        Visible = !System.OperatingSystem.IsLinux()
                    },
                    new PickListItem(EditSshAgentPage.BuildUrl(this.ServerId), "SSH", "Connect to the remote server using SSH (Linux-only)."),
                    new PickListItem(
                        EditPrivobexPullAgentPage.BuildUrl(this.ServerId), 
                        "Listen for Privobex Agent", 
                        "Listen for incoming connections from the Privobex Agent installed on a remote server.")
                    {
                        Visible = OtterConfig.Agents.ListenerEnabled
                    },
                    new PickListItem(
                        EditLocalAgentPage.BuildUrl(this.ServerId), 
                        "None (localhost)", 
                        "Do not connect to a remote server, just use the server Otter is running on.")
                    {
                        Visible = DB.Servers_GetServer(null, "localhost").Servers_Extended.FirstOrDefault() == null
                    }
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
