/*
 * Lets a user choose servers that use a TCP agent, plus a download URL, and then queues one
 * general execution that upgrades their agents. Afterwards the modal is sent to that execution's
 * progress page. The server list is loaded once and used both for the tag box choices and, on
 * postback, to map the selected names back to server ids. An optional comma-separated ServerIds
 * argument preselects servers.
 */
using Privobex.Agents;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Extensions.GeneralExecutions;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers;

[ModalPage]
[CanonicalUrl("/servers/upgrade-agents")]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
[PageTitle("Upgrade Agents")]
internal sealed class UpgradeAgentPage : OtterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string? ServerIds { get; set; }

    public static string BuildUrl(string? serverIds = null)
    {
        return HttpArgumentProvider.BuildUrl<UpgradeAgentPage>(
            Arg(nameof(ServerIds), serverIds)
        );
    }
    protected override async Task CreateChildControlsAsync()
    {
        // Only servers whose agent configuration is a TcpAgent or a subclass of it are offered,
        // sorted by name.
        var servers = (await DB.Servers_GetServersAsync())
            .Where(s => Persistence.IsTypeOrSubclass<TcpAgent>(s.Agent_Configuration))
            .OrderBy(s => s.Server_Name)
            .ToList();

        var selected = new List<string>();
        if (!string.IsNullOrWhiteSpace(this.ServerIds))
        {
            // Maps each id to its name among the listed servers only. An id that is not a number
            // throws here; an id that is not among the TCP-agent servers is skipped.
            var lookup = servers.ToSortedList(s => s.Server_Id, s => s.Server_Name);
            selected.AddRange(
                this.ServerIds
                    .Split(',')
                    .Select(int.Parse)
                    .Where(i => lookup.ContainsKey(i))
                    .Select(i => lookup[i])
            );
        }

        var ctlServers = new TagTextBox(
            servers.Select(s => s.Server_Name),
            selected
        );

        var txtSourceUrl = new AhTextInput
        {
            Required = true,
            Pattern = "^[hH][tT][tT][pP][sS]?://.+$",
            Value = "https://downloads.example/agent/Agent." + typeof(AgentType).Assembly.GetName().Version.ToString(1) + ".zip"
        };

        async Task UpgradeAgentsAsync()
        {
            var config = new UpgradeAgentExecution
            {
                ServerIds = servers
                    .Join(
                        ctlServers.SelectedTags,
                        s => s.Server_Name,
                        t => t,
                        (s, t) => s.Server_Id
                    )
                    .ToArray(),
                SourceUrl = txtSourceUrl.Value
            };

            // The serialized UpgradeAgentExecution is stored under type code "G" together with the
            // current user's name, which is null when no user is available.
            var newExecId = await DB.Executions_CreateExecutionAsync(
                "G",
                null,
                null,
                "Agent Upgrade",
                Persistence.SerializeToPersistedObjectXml(config),
                null,
                null,
                null,
                UserContext.Current?.UserInfo?.Name
            );


            this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(newExecId.Value));
        }

        this.MainContent.Add(
            new SlimFormField("Servers:", ctlServers),
            new SlimFormField("Update url:", txtSourceUrl),
            new ActionButtonContainer(
                new PostBackButtonLink()
                {
                    InnerText = "Begin Update",
                    ClickAsync = UpgradeAgentsAsync
                },
                new CloseModalButtonLink()
            )
        );
    }
}
