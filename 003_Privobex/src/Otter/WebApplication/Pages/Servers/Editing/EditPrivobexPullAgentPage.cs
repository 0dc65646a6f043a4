/*
 * Edits a server reached by an incoming (pull) agent, identified by a secret key plus an optional
 * list of allowed IP addresses. The key comes from the stored agent or is generated for a new one.
 * Save decodes it back into the agent along with the parsed IP lines.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Privobex.Agents;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.WebApplication.Pages.Administration.AgentListener;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

[CanonicalUrl("/servers/edit/privobex-pull")]
[ModalPage(MinimumHeight = 450, MinimumWidth = 640)]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
internal sealed class EditPrivobexPullAgentPage : EditAgentPageBase<PullTcpAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPullAgentPage>(Arg("ServerId", serverId));

    protected override Task InitializeAsync()
    {
        // A disabled listener shows a warning with a link to enable it. Only when the listener is
        // on and the server is new does the page add the note about the generated key.
        if (!OtterConfig.Agents.ListenerEnabled)
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    "The Agent Listener is not enabled, which means this agent, and all other Incoming Privobex agents won't work. You can enable this on the ",
                    new A(AgentListenerDashboard.BuildUrl(), "Agent Listener Dashboard") { Target = "_top" },
                    "."
                )
            );
        }
        else if (this.ServerId == null)
        {
            this.MainContent.Add(
                InfoBox.Info(
                    "The secret key below was automatically generated. You can copy/paste into the Privobex Agent Installer when you install and configure the agent to operate in Outbound Communication mode."
                )
            );
        }

        return base.InitializeAsync();
    }

    protected override void CreateEditAgentControls(PullTcpAgent agent, Servers_Extended server, out Func<PullTcpAgent> createAgent)
    {
        // The key is read-only: an existing agent's UniqueId is shown as Base64, and otherwise
        // GenerateKey supplies one.
        var txtSecretKey = new AhTextInput()
        {
            Required = true,
            ReadOnly = true,
            Value = agent?.UniqueId is { } uniqueId ? Convert.ToBase64String(uniqueId) : GenerateKey()
        };
        var txtAllowedIPs = new AhTextArea()
        {
            Rows = 5,
            Placeholder = "any",
            Value = string.Join(Environment.NewLine, agent?.AllowedIPAddresses ?? Enumerable.Empty<string>())
        };

        // Each non-empty box line becomes one entry, splitting on LF or CRLF. A blank box stores
        // null, which the "any" placeholder presents as no restriction.
        createAgent = () => new PullTcpAgent
        {
            UniqueId = Convert.FromBase64String(txtSecretKey.Value),
            AllowedIPAddresses = !string.IsNullOrWhiteSpace(txtAllowedIPs.Value) ? Regex.Split(txtAllowedIPs.Value, "\\r?\\n") : null
        };

        this.MainContent.Add(
            new SlimFormField("Secret key:", txtSecretKey),
            new SlimFormField("Allowed IP addresses:", txtAllowedIPs)
        );
    }

    /// <summary>
    /// Fills 64 bytes from the platform's cryptographic random generator, giving 88 Base64
    /// characters.
    /// </summary>
    private static string GenerateKey()
    {
        using var rngCsp = RandomNumberGenerator.Create();

        var data = new byte[64];
        rngCsp.GetBytes(data);

        return Convert.ToBase64String(data);
    }
}
