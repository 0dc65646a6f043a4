/*
 * Builds the modal form that edits a server's SSH connection, following the same pattern as the
 * PowerShell page. Inputs are prefilled from the existing agent, which may be null. The out
 * factory later turns the inputs into a new SshAgent. The host name falls back to the server name
 * and the port falls back to 22. Both username/password and private-key credentials are listed,
 * and there is no empty entry, so the saved credential is always a named one from the dropdown.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.Extensions.Credentials;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.WebApplication.Pages.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers.Editing
{
    [CanonicalUrl("/servers/edit/ssh")]
    [ModalPage]
    [SecuredTaskRequired(OtterSecuredTask.Servers_Manage)]
    internal sealed class EditSshAgentPage : EditAgentPageBase<SshAgent>
    {
        /// <summary>
        /// serverId may be null. The URL is also the return target given to the credential creation
        /// link.
        /// </summary>
        public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditSshAgentPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateEditAgentControls(SshAgent agent, Servers_Extended server, out Func<SshAgent> createagent)
        {
            var txtHostName = new AhTextInput
            {
                Placeholder = "use server name",
                Value = agent?.HostName
            };

            // Input is restricted to non-negative integers. With no agent, agent?.Port.ToString()
            // is null, so the field starts empty and shows "22".
            var txtPortNumber = new AhTextInput
            {
                Type = ValidationType.NonNegativeInteger,
                Placeholder = "22",
                Value = agent?.Port.ToString()
            };

            // The type name comes from DisplayNameAttribute or else the class name. Entries are
            // sorted by type name and then credential name, and ToList allows the repeated
            // enumerations below.
            var credentialTypes = SDK.GetCredentials()
                .Where(c => c.InstanceType == typeof(UsernamePasswordCredentials) || c.InstanceType == typeof(PrivateKeyCredentials))
                .Select(c => new { c, typeName = c.InstanceType.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? c.InstanceType.Name })
                .Select(a => new { a, isScoped = a.c.EnvironmentId.HasValue })
                .OrderBy(a => a.a.typeName)
                .ThenBy(a => a.a.c.Name)
                .Select(a => (typeName: a.a.typeName, credName: a.a.c.Name, isScoped: a.isScoped))
                .ToList();

            // An entry is preselected only when its name equals the agent's saved CredentialName.
            var ddlCredentials = new SelectList(
                credentialTypes.Select(c => new SelectListItem(c.credName, c.credName, (agent?.CredentialName == c.credName), c.typeName))
            );

            var showIfEnvironmentScoped = new Hideable(new InfoBlock("The selected credential is scoped to an environment, and scoped credentials are not supported for SSH connections at this time.")
            {
                BlockType = InfoBlockType.Warning
            });
            // With no scoped credentials the warning stays hidden. Otherwise it gets one ShowIf
            // condition per scoped credential name.
            if (!credentialTypes.Any(c => c.isScoped))
            {
                showIfEnvironmentScoped.Visible = false;
            }
            else
            {
                foreach (var c in credentialTypes.Where(c => c.isScoped))
                    showIfEnvironmentScoped.Add(Hideable.ShowIf(ddlCredentials, c.credName));
            }

            var txtTempPath = new AhTextInput
            {
                Required = true,
                Value = agent?.TempPath,
            };

            createagent = () =>
            {
                // GetValueOrDefault(22) supplies port 22 whenever the parsed port has no value,
                // for example when the field is left blank. The host name combines the host input
                // with the server name input.
                return new SshAgent
                {
                    HostName = AH.CoalesceString(txtHostName.Value.Trim(), this.txtServerName.Value.Trim()),
                    Port = AH.ParseInt(txtPortNumber.Value.Trim()).GetValueOrDefault(22),
                    CredentialName = ddlCredentials.SelectedValue,
                    TempPath = txtTempPath.Value.Trim()
                };
            };

            // The fields appear in this order: host, port, temp path, credentials.
            this.MainContent.Add(
                new SlimFormField(
                    "Host name:",
                    txtHostName
                ),
                new SlimFormField(
                    "Port number:",
                    txtPortNumber
                ),
                new SlimFormField(
                    "Temp path:",
                    txtTempPath
                ),
                new SlimFormField(
                    "Credentials:",
                    new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;" },
                    " ",
                    new A(SelectSecureCredentialsTypePage.BuildUrl(null, BuildUrl(ServerId)), "create..."),
                    showIfEnvironmentScoped
                )
            );
        }
    }
}
