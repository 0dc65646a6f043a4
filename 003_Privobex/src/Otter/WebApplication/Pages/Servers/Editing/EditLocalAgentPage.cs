/*
 * Edits a server run by the local agent, which has no settings of its own. New servers get
 * "localhost" as their suggested name, and an info box states that this is the server the
 * application runs on.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

[CanonicalUrl("/servers/edit/local")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
internal sealed class EditLocalAgentPage : EditAgentPageBase<LocalAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditLocalAgentPage>(Arg("ServerId", serverId));

    protected override void CreateEditAgentControls(LocalAgent agent, Servers_Extended server, out Func<LocalAgent> createAgent)
    {
        // This overrides the name set by the base page, keeping any stored name and otherwise
        // suggesting "localhost".
        this.txtServerName.Value = server?.Server_Name ?? "localhost";
        // Save always stores a default local agent.
        createAgent = () => new LocalAgent();
    }

    protected override Task InitializeAsync()
    {
        this.MainContent.Add(
            InfoBox.Info("This is the server that Otter is currently running on. It should be named \"localhost\".")
        );

        return base.InitializeAsync();
    }
}
