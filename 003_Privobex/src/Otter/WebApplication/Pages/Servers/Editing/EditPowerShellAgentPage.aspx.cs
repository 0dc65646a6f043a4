/*
 * Builds the modal form that edits a server's PowerShell remoting connection, on top of
 * EditAgentPageBase. CreateEditAgentControls receives the existing agent and server, and either
 * may be null when nothing is saved yet. It creates inputs prefilled from them and appends them to
 * MainContent. Through the out parameter it hands back a factory that later reads those inputs,
 * together with the inherited txtServerName input, into a new PowerShellAgent. Only
 * username/password credentials are offered, alongside an "Integrated authentication" entry whose
 * empty value stands for having no named credential.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing
{
    [CanonicalUrl("/servers/edit/powershell")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class EditPowerShellAgentPage : EditAgentPageBase<PowerShellAgent>
    {
        /// <summary>
        /// serverId may be null, matching the optional ServerId query argument. The same URL serves
        /// as the return target of the "create..." credential link.
        /// </summary>
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditPowerShellAgentPage>(Arg(nameof(ServerId), serverId));

        /// <summary>
        /// C# requires createagent to be assigned before this method returns, so the factory is set
        /// on every path.
        /// </summary>
        protected override void CreateEditAgentControls(PowerShellAgent agent, Servers_Extended server, out Func<PowerShellAgent> createagent)
        {
            var txtWsManUrl = new AhTextInput
            {
                Placeholder = "http://" + (server?.Server_Name ?? "{server-name}") + ":5985/wsman",
                Value = agent?.WSManUrl
            };

            // The display type name comes from DisplayNameAttribute, falling back to the class
            // name. A credential counts as scoped when it has an EnvironmentId. ToList
            // materializes the sorted tuples because the list is enumerated several times below.
            var credentialTypes = SDK.GetCredentials()
                .Where(c => c.InstanceType == typeof(Privobex.Extensions.Credentials.UsernamePasswordCredentials))
                .Select(c => new { c, typeName = c.InstanceType.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? c.InstanceType.Name })
                .Select(a => new { a, isScoped = a.c.EnvironmentId.HasValue })
                .OrderBy(a => a.a.typeName)
                .ThenBy(a => a.a.c.Name)
                .Select(a => (typeName: a.a.typeName, credName: a.a.c.Name, isScoped: a.isScoped))
                .ToList();

            // The integrated entry has an empty value and is selected when the agent has no
            // credential name, which includes a new agent. Every other entry is selected only on
            // an exact name match and carries its type name.
            var ddlCredentials = new SelectList(
                new[]
                {
                    new SelectListItem("Integrated authentication", string.Empty, string.IsNullOrEmpty(agent?.CredentialName))
                }
                .Concat(credentialTypes.Select(c => new SelectListItem(c.credName, c.credName, (agent?.CredentialName == c.credName), c.typeName)))
            );

            // This warning is built once. It is then either hidden outright or tied to the scoped
            // credential names.
            var showIfEnvironmentScoped = new Hideable(new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for PowerShell connections at this time.")
            {
                BlockType = InfoBlockType.Warning
            });
            if (!credentialTypes.Any(c => c.isScoped))
            {
                showIfEnvironmentScoped.Visible = false;
            }
            else
            {
                // One ShowIf condition is added per scoped credential, each keyed to that name's
                // value in the dropdown.
                foreach (var c in credentialTypes.Where(c => c.isScoped))
                    showIfEnvironmentScoped.Add(Hideable.ShowIf(ddlCredentials, c.credName));
            }

            var txtTempPath = new AhTextInput
            {
                Required = true,
                Value = agent?.TempPath,
            };

            // The lambda captures the controls and reads their values only when it is invoked, not
            // while the form is being built.
            createagent = () => new PowerShellAgent
            {
                ServerName = this.txtServerName.Value.Trim(),
                WSManUrl = AH.NullIf(txtWsManUrl.Value.Trim(), string.Empty),
                TempPath = txtTempPath.Value.Trim(),
                CredentialName = AH.NullIf(ddlCredentials.SelectedValue, string.Empty)
            };

            // Inserting at index 0 puts this notice ahead of all the fields. It is always created
            // but is visible only when the process runs on Linux.
            this.MainContent.Insert(0, new InfoBox(
                InfoBoxType.Warning,
                new P(
                    "PowerShell Agents are not supported when running on Linux due to restrictions in Microsoft's PowerShellCore.SDK.  ",
                    "Please use an Privobex Agent or an SSH server instead."
                )
            )
            {
                Visible = System.OperatingSystem.IsLinux()
            });

            // The "create..." link passes this page's own URL for the same ServerId as its second
            // argument.
            this.MainContent.Add(
                new SlimFormField(
                    "WSMan endpoint URL:",
                    txtWsManUrl
                )
                {
                    HelpText = new LiteralHtml(
                        "The custom URL used to connect to the WS-MAN service on the remote host, including protocol, hostname, and port, e.g. \"http://host:5985/wsman\".<br/><br/>If left empty, the server name will be used as the host name."
                    )
                },
                new SlimFormField(
                    "Temp path:",
                    txtTempPath
                ),
                new SlimFormField(
                    "Credentials:",
                    new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;" },
                    " ",
                    new A(Credentials.SelectSecureCredentialsTypePage.BuildUrl(null, BuildUrl(ServerId)), "create..."),
                    showIfEnvironmentScoped
                )
            );
        }
    }
}
