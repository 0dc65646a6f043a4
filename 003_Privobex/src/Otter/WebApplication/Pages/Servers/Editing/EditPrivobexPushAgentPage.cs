/*
 * Edits a server reached by an outbound (push) TCP agent: host name, port and encryption mode.
 * Blank host and port fall back to the server name and 46336 at save time. An AES key field
 * appears only when AES is chosen and is validated only in that mode.
 */
using Privobex.Agents;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing;

[CanonicalUrl("/servers/edit/privobex-push")]
[ModalPage]
[SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
internal sealed class EditPrivobexPushAgentPage : EditAgentPageBase<TcpAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPrivobexPushAgentPage>(Arg("ServerId", serverId));

    protected override void CreateEditAgentControls(TcpAgent agent, Servers_Extended server, out Func<TcpAgent> createagent)
    {
        var txtHostName = new AhTextInput
        {
            Placeholder = "use server name",
            Value = agent?.HostName
        };
        // An empty or non-integer port is saved as 46336.
        var txtPortNumber = new AhTextInput
        {
            Placeholder = "46336",
            Type = Privobex.Web.Controls.ValidationType.Integer,
            Value = agent?.Port.ToString()
        };
        // The stored agent decides the preselected option: AES when it has a key, SSL when
        // SslRequired is set, otherwise None.
        var ddlEncryption = new Select2(
            new Option("None", "enc-none"),
            new Option("AES", "enc-aes", agent?.EncryptionKey != null),
            new Option("SSL", "enc-ssl", agent?.SslRequired ?? false)
        );
        var txtEncryptionKey = new AhTextInput
        {
            Value = agent?.EncryptionKey != null ? AgentEndpoint.FormatEncryptionKey(agent.EncryptionKey) : string.Empty,
            ServerValidate = v =>
            {
                // The key is only parsed when AES is selected, so text left in the hidden field
                // under None or SSL never fails validation.
                try
                {
                    if (ddlEncryption.SelectedValue == "enc-aes")
                        AgentEndpoint.ParseEncryptionKey(v);
                }
                catch (Exception ex)
                {
                    // The parser's own message is appended to explain the rejection.
                    return new ValidationResults(isValid: false, "Could not parse encryption key. The key must be exactly 32 or 64 hexidecimal characters. Error was: " + ex.Message);
                }

                return new ValidationResults(isValid: true);
            }
        };

        // HostName falls back to the trimmed server name when the box is blank. The key is stored
        // only for AES with non-blank text; a blank key under AES saves null.
        createagent = () => new TcpAgent
        {
            HostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()),
            Port = AH.ParseInt(txtPortNumber.Value) ?? 46336,
            SslRequired = ddlEncryption.SelectedValue == "enc-ssl",
            EncryptionKey = ddlEncryption.SelectedValue == "enc-aes" ? !string.IsNullOrWhiteSpace(txtEncryptionKey.Value) ? AgentEndpoint.ParseEncryptionKey(txtEncryptionKey.Value.Trim()) : null : null,
        };

        this.MainContent.Add(
            new SlimFormField("IP/host name:", txtHostName),
            new SlimFormField("Port:", txtPortNumber),
            new SlimFormField("Encryption:", new Div(ddlEncryption)),
            new Hideable(new SlimFormField("Encryption key:", txtEncryptionKey)).Add(Hideable.ShowIf(ddlEncryption, "enc-aes"))
        );
    }
}
