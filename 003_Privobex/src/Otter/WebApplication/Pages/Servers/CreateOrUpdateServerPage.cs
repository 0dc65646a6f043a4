/*
 * Builds the modal page that creates or edits a server, and saves the server together with its
 * agent settings. CreateChildControls loads the server, builds the inputs and the client script,
 * and wires a save handler. The save handler writes the server inside a database transaction and,
 * when the name changed but the raft did not, tries to move the server's configuration plan to the
 * new name. FauxAgentEditor turns the server's stored agent configuration into form fields, and
 * its Agent property turns the posted fields back into an agent object for serialization.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Domains;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.Extensions.Agents.Local;
using Privobex.Otter.Extensions.Agents.PowerShell;
using Privobex.Otter.Extensions.Agents.Ssh;
using Privobex.Otter.Extensions.Agents.Tcp;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Pages.Administration.Credentials;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Servers
{
    /// <summary>
    /// Modal page for creating or editing one server; a null ServerId means create mode, and the
    /// title is switched to "Edit Server" otherwise.
    /// </summary>
    [ModalPageAttribute(MinimumWidth = 640, MinimumHeight = 450)]
    [PageTitleAttribute("Create Server")]
    [CanonicalUrlAttribute("/servers/edit")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Servers_Manage)]
    internal sealed class CreateOrUpdateServerPage : OtterSimplePageBase
    {
        /// <summary>
        /// Optional query-string value; when it is absent the page creates a new server and no
        /// rename logic runs.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        /// <summary>
        /// Builds the URL for this page, with the server id added as an argument; passing null
        /// gives the create form.
        /// </summary>
        public static string BuildUrl(int? serverId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrUpdateServerPage>(Arg("ServerId", serverId));
        }

        /// <summary>
        /// Builds every control up front, so the save closure and the client script can capture the
        /// same control instances and the loaded server row.
        /// </summary>
        protected override void CreateChildControls()
        {
            var result = DB.Servers_GetServer(this.ServerId);
            // server is null whenever the result holds no server row, and every later branch
            // treats a null server as create mode.
            var server = result.Servers_Extended.FirstOrDefault();

            if (this.ServerId != null)
                this.Title = "Edit Server";

            var txtServerName = new SimpleInput
            {
                Required = true,
                Value = server?.Server_Name,
                ServerValidate = value =>
                {
                    // Names are compared trimmed and case-insensitively, and the server being
                    // edited is left out of the check; "Web01 " clashes with an existing "web01"
                    // unless that row is this server. On create, server is null, so every existing
                    // server takes part in the comparison.
                    if (DB.Servers_GetServersSlim(null).Any(s => string.Equals(s.Server_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && s.Server_Id != server?.Server_Id))
                        return new ValidationResults(false, "Servers must have a unique name.");

                    return CommonNameValidator.Server(value);
                }
            };


            // Pipeline rafts and rafts restricted to pipeline use are left out, so neither can be
            // offered as a server's raft.
            var rafts = DB.Rafts_GetRafts()
                .Where(r => !r.IsPipelineRaft() && !r.RestrictToPipelineRafts_Indicator)
                .ToList();

            // Read at save time for non-database, writable rafts to decide whether the plan file
            // is copied to the new name.
            var chkAttemptRename = new SimpleCheckBox
            {
                Text = "Attempt to rename the raft's configuration plan after renaming"
            };
            // Shown on edit only; the block below may hide it or swap its text depending on the
            // kind of raft.
            var ctlRenameWarning = new InfoBox(
                InfoBoxType.Information,
                new P("Renaming a server will cause its configuration plan to be orphaned. If renamed, the orphaned plan will be accessible from the Configuration Plans overview page."),
                chkAttemptRename
            )
            {
                Visible = this.ServerId.HasValue,
                IsIdRequired = true
            };

            // Starts hidden with an inline style; only the client script shows it, when the user
            // picks a raft other than the original one.
            var ctlRenameWarningRaft = new InfoBox(
                InfoBoxType.Information,
                new P(
                    "Changing the raft will cause its configuration plan to be orphaned in the old raft. ",
                    "Orphaned plans are accessible from the Configuration Plans overview page."
                )
            )
            {
                Visible = this.ServerId.HasValue,
                IsIdRequired = true,
                Style = "display: none"
            };

            // The first entry carries an empty value and stands for no raft; the other entries use
            // raft ids as their values.
            var ddlRaftPicker = new SelectList(new[] { new SelectListItem("not selected", string.Empty) }.Concat(rafts.Select(r => new SelectListItem(r.Raft_Name, r.Raft_Id.ToString()))));
            ddlRaftPicker.SelectedValue = server?.Raft_Id?.ToString();
            // The original raft id is kept as a data attribute so the client script can tell
            // whether the selection has moved away from it.
            ddlRaftPicker.Attributes["data-original-value"] = server?.Raft_Id?.ToString();

            try
            {
                // Opens the server's raft read-only only to pick the warning: a database raft
                // renames its plan automatically, so the warning is hidden and rename is
                // pre-checked. A read-only raft cannot rename, so the checkbox is removed and the
                // text explains why.
                if (server?.Raft_Id != null)
                {
                    using (RaftRepository raft = Factory.CreateRaft((int)server.Raft_Id, OpenRaftOptions.OpenForRead))
                    {
                        if (raft is DatabaseRaftRepository)
                        {
                            ctlRenameWarning.Visible = false;
                            chkAttemptRename.Checked = true;
                        }
                        else if (raft.IsReadOnly)
                        {
                            // Clearing the controls also removes chkAttemptRename from the box, so
                            // the user cannot ask for a rename that a read-only raft could not
                            // carry out.
                            ctlRenameWarning.Controls.Clear();
                            ctlRenameWarning.Controls.Add(new P("Renaming this server will cause its configuration plan to be orphaned because the associated raft is read-only. If renamed, the orphaned plan will be accessible from the Configuration Plans overview page."));
                        }
                    }
                }
                else
                {
                    // A server without a raft has no plan to orphan, so no warning is needed.
                    ctlRenameWarning.Visible = false;
                }
            }
            catch
            {
            }

            // The raft picker is shown when the server already has a raft or when at least one
            // listed raft is not a default raft. For example, a new server with only default rafts
            // available hides the picker, and selectedRaftId at save time is then null.
            var showRafts = (server?.Raft_Id != null) || !rafts.All(r => r.IsDefaultRaft());

            // Offers every value of the routine execution domain, with its display name as the
            // text and its code as the value, and preselects the server's stored code.
            var ddlAutomaticPlanExecution = new SelectList(DataDomain<ServerRoutineExecutionType>.GetValues().Select(v => new SelectListItem(DataDomain<ServerRoutineExecutionType>.GetName(v), v)))
            {
                SelectedValue = server?.RoutineExecutionType_Code
            };

            // Seeded with the environment rows returned alongside the server.
            var txtEnvironments = new EnvironmentTagTextBox(result.Environments_Slim);

            // The editor receives the name input because the agent's host and server name are
            // taken from it at save time.
            var ctlAgentEditor = new FauxAgentEditor(server, txtServerName);
            // Starts hidden and is filled only by the save handler's catch block.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save Server",
                ClickAsync = async () =>
                {
                    // Plan renaming is only considered when an existing server's trimmed name
                    // differs from its stored name and the raft selection has not changed. In that
                    // case raft is opened on the current raft, or on the default raft when none is
                    // selected.
                    bool renameConfigurationPlan = false;

                    var selectedRaftId = showRafts ? AH.ParseInt(ddlRaftPicker.SelectedValue) : null;
                    RaftRepository raft = null;

                    if (server != null && !string.Equals(txtServerName.Value.Trim(), server.Server_Name))
                    {
                        if ((!showRafts || AH.ParseInt(ddlRaftPicker.SelectedValue) == server.Raft_Id))
                        {
                            raft = (selectedRaftId == null) ? Factory.CreateDefaultRaft() : Factory.CreateRaft((int)selectedRaftId);
                            // A database raft always renames its plan; a writable non-database
                            // raft renames it only when the user ticked the checkbox; a read-only
                            // raft never renames it.
                            if (raft is DatabaseRaftRepository)
                            {
                                renameConfigurationPlan = true;
                            }
                            else if (!raft.IsReadOnly)
                            {
                                renameConfigurationPlan = chkAttemptRename.Checked;
                            }
                        }
                    }

                    // raft may still be null here; a using block on null is allowed and simply
                    // disposes nothing, and a non-null raft is disposed even on the early return
                    // below.
                    using (raft)
                    {
                        try
                        {
                            int? serverId;
                            // The server save and any database raft item rename share one
                            // transaction, so a failed rename leaves the server row unsaved too.
                            using (var db = new DB.Context())
                            {
                                db.BeginTransaction();
                                // The Agent getter runs here inside the try, so its exception for
                                // a missing PowerShell temp path surfaces in the error box.
                                // serverId receives the id returned by the create-or-update call.
                                serverId = await db.Servers_CreateOrUpdateServerAsync(
                                    serverName: txtServerName.Value.Trim(),
                                    routineExecutionType: ddlAutomaticPlanExecution.SelectedValue,
                                    alertGroupName: null,
                                    environmentIdsCsv: txtEnvironments.SelectedEnvironmentIdsCsv,
                                    agentConfiguration: Persistence.SerializeToPersistedObjectXml(ctlAgentEditor.Agent),
                                    raftId: AH.ParseInt(ddlRaftPicker.SelectedValue),
                                    isDeploymentTarget: null,
                                    primarySolutionName: null,
                                    serverId: this.ServerId
                                );
                                // For a database raft the plan is renamed in place inside the
                                // transaction, instead of by the file copy further down.
                                if (renameConfigurationPlan)
                                {
                                    var dbRaft = raft as DatabaseRaftRepository;
                                    if (dbRaft != null)
                                    {
                                        var newRaftItem = await db.Rafts_GetRaftItemsAsync(dbRaft.RaftId, 0, txtServerName.Value.Trim(), false);

                                        var oldRaftItemId = (await db.Rafts_GetRaftItemsAsync(dbRaft.RaftId, 0, server.Server_Name, false)).FirstOrDefault()?.RaftItem_Id;

                                        // Renames only when no item already has the new name and
                                        // an item with the old name exists, so an existing plan
                                        // under the new name is never replaced.
                                        if (!newRaftItem.Any() && oldRaftItemId != null)
                                        {
                                            await db.Rafts_RenameRaftItemAsync(oldRaftItemId, txtServerName.Value.Trim());
                                        }

                                        // Cleared so the file-copy rename after the commit does
                                        // not run a second time for a database raft.
                                        renameConfigurationPlan = false;
                                    }
                                }
                                db.CommitTransaction();
                            }

#pragma warning disable 4014
                            OtterService.RunExecuter("Server Checker");
#pragma warning restore 4014
                            // On edit the page's own id is used; on create ServerId is null, so
                            // the id returned by the save is passed instead.
                            OtterService.RunRoutineConfigurationTimedExecuter(this.ServerId ?? serverId);
                        }
                        catch (Exception ex)
                        {
                            // Returning here skips CloseModalWindow, so the modal stays open with
                            // the error shown and the user's input intact.
                            ctlError.Controls.Add(new P("An error occurred saving the agent: " + ex.Message));
                            ctlError.Visible = true;
                            return;
                        }

                        // Runs after the commit, only for non-database rafts that chose to rename,
                        // and only when an item under the old name exists.
                        if (renameConfigurationPlan && await raft.GetRaftItemAsync(default(RaftItemType), server.Server_Name) != null)
                        {
                            try
                            {
                                // The target is opened with CreateNew so an existing item under
                                // the new name is not replaced. The old content is then copied
                                // across before the old item is deleted.
                                using (var output = await raft.OpenRaftItemAsync(RaftItemType.File, txtServerName.Value.Trim(), FileMode.CreateNew, FileAccess.Write))
                                using (var input = await raft.OpenRaftItemAsync(RaftItemType.File, server.Server_Name, FileMode.Open, FileAccess.Read))
                                {
                                    await input.CopyToAsync(output);
                                }
                                // The old item is deleted only after the copy succeeded, and the
                                // raft change is committed under the current web user.
                                await raft.DeleteRaftItemAsync(RaftItemType.File, server.Server_Name);
                                await raft.CommitAsync(Otter.WebApplication.Security.WebUserContext.UserInfo);
                            }
                            catch (Exception ex)
                            {
                                LogSink.LogError(this, "Failed to rename configuration plan: " + ex.Message, ex);
                            }
                        }
                    }

                    this.CloseModalWindow(true);
                }
            };

            // Controls are added in display order; the raft field and its change script are left
            // out when the picker is hidden.
            this.MainContent.Add(
                ctlError,
                ctlRenameWarning,
                ctlRenameWarningRaft,
                new SlimFormField("Name:", txtServerName),
                new SlimFormField("Raft:", ddlRaftPicker) { Visible = showRafts },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // When the rename warning is hidden, a detached div stands in for it, so the
                    // script's show and hide calls have nothing visible to act on.
                    if (ctlRenameWarning.Visible)
                        w.Write($"var warning = $('#{ctlRenameWarning.ID}');");
                    else
                        w.Write("var warning = $('<div/>');");

                    w.Write($"var raftWarning = $('#{ctlRenameWarningRaft.ID}');");
                    // This jQuery chain attaches the change handler first and then reads the
                    // data-original-value attribute into originalRaft. The handler compares the
                    // current value with it later, at change time, when it is already set.
                    w.Write($"var originalRaft = $('#{ddlRaftPicker.ID}').on('change', function() {{");

                    // Returning to the original raft restores the rename warning; any other raft
                    // shows the orphaned-in-old-raft warning instead.
                    w.Write("if (this.value == originalRaft) {");
                    w.Write("warning.show();");
                    w.Write("raftWarning.hide();");
                    w.Write("} else {");
                    w.Write("warning.hide();");
                    w.Write("raftWarning.show();");
                    w.Write("}");

                    // Only emitted on edit with the picker shown, because only then does an
                    // original raft exist to compare against.
                    w.Write("}).data('original-value')");
                })  { Visible = this.ServerId.HasValue && showRafts },
                new SlimFormField("Environments:", txtEnvironments),
                new SlimFormField("Configuration drift:", ddlAutomaticPlanExecution),
                ctlAgentEditor,
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink { InnerText = "Close" }
                )
            );
        }

        /// <summary>
        /// Panel that maps the server's stored agent configuration to form fields for four server
        /// types (Windows agent, local, SSH, PowerShell) and rebuilds an agent from the posted
        /// values. A client script shows only the fields that belong to the selected type.
        /// </summary>
        private sealed class FauxAgentEditor : Div
        {
            /// <summary>
            /// Used as the Windows agent's port when the port box yields no number, and shown as
            /// that box's placeholder.
            /// </summary>
            public const int PrivobexDefaultPort = 46336;

            private SimpleInput txtServerName;
            private SimpleInput txtHost, txtPort, txtEncryptionKey, txtSshTempPath, txtPsTempPath, txtInstanceId, txtPsTimeout;
            private SimpleCheckBox chkRequireSsl;
            private SelectList ddlEncryptionType, ddlAgentType, ddlSshCredentials, ddlPsCredentials;
            private SimpleInput txtWsManUrl;

            /// <summary>
            /// Each TryGet helper returns non-null only when the stored configuration deserializes
            /// to its own agent type, so the matching agent fills the fields and the others stay
            /// null. Fields common to TCP and SSH take whichever of the two is present.
            /// </summary>
            public FauxAgentEditor(Servers_Extended server, SimpleInput txtServerName)
            {
                this.txtServerName = txtServerName;

                var tcpAgent = TryGetTcpAgent(server?.Agent_Configuration);
                var ssh = TryGetSshAgent(server?.Agent_Configuration);
                var ps = TryGetPowerShellAgent(server?.Agent_Configuration);

                this.txtHost = new SimpleInput { Value = tcpAgent?.HostName ?? ssh?.HostName, DefaultText = "Copy from server name" };
                // A null port turns into an empty string here, because calling ToString on a
                // nullable int without a value gives "".
                this.txtPort = new SimpleInput { IsIdRequired = true, Type = ValidationType.Integer, Value = (tcpAgent?.Port ?? ssh?.Port).ToString() };
                this.txtWsManUrl = new SimpleInput 
                {
                    DefaultText = $"http://{ps?.ServerName ?? "{server-name}"}:5985/wsman", 
                    Value = ps?.WSManUrl
                };
                this.txtInstanceId = new SimpleInput { Value = tcpAgent?.InstanceId };
                // Stays null for servers without a PowerShell agent, because the null-conditional
                // skips the ToString call.
                this.txtPsTimeout = new SimpleInput { Value = ps?.TimeoutMinutes.ToString(), Type = ValidationType.Integer };

                this.ddlAgentType = new SelectList(
                    new SelectListItem("Windows (installed agent)", "windows"),
                    new SelectListItem($"Local Server (i.e. {Environment.MachineName})", "local"),
                    new SelectListItem("Linux/SSH (agentless)", "ssh"),
                    new SelectListItem("PowerShell (agentless)", "ps")
                );

                // An existing server's type comes from whichever configuration matched; any
                // configuration that matches none of the three, including none at all, selects
                // "local".
                if (server != null)
                {
                    if (tcpAgent != null) this.ddlAgentType.SelectedValue = "windows";
                    else if (ssh != null) this.ddlAgentType.SelectedValue = "ssh";
                    else if (ps != null) this.ddlAgentType.SelectedValue = "ps";
                    else this.ddlAgentType.SelectedValue = "local";
                }

                this.txtSshTempPath = new SimpleInput { Value = ssh?.TempPath, DefaultText = "/tmp/otter" };

                // The third argument marks an option as selected: AES when the agent has a key,
                // SSL when it requires SSL; otherwise neither is set.
                this.ddlEncryptionType = new SelectList(
                    new SelectListItem("None", "enc-none"),
                    new SelectListItem("AES", "enc-aes", tcpAgent?.EncryptionKey != null),
                    new SelectListItem("SSL", "enc-ssl", tcpAgent?.SslRequired ?? false)
                );
                this.chkRequireSsl = new SimpleCheckBox { Text = "Only connect using SSL", Checked = tcpAgent?.SslRequired ?? false };
                this.txtEncryptionKey = new SimpleInput
                {
                    Value = AgentEndpoint.FormatEncryptionKey(tcpAgent?.EncryptionKey ?? new byte[0]),
                    ServerValidate = this.ValidateEncryptionKey
                };
                
                // Maps each allowed credential type's script alias to its display name. The map
                // filters the SSH credential list, labels its entries, and supplies the alias list
                // to the "create..." link.
                var validCredentialAliases = new Type[]
                {
                    typeof(UsernamePasswordCredentials),
                    typeof(PrivateKeyCredentials)
                }
                .Select(t => new { type = t, aliasAttr = t.GetCustomAttribute<ScriptAliasAttribute>() })
                .Select(a => new { a.aliasAttr, displayNameAttr = a.type.GetCustomAttribute<DisplayNameAttribute>() })
                .Select(a => new { a.aliasAttr.Alias, a.displayNameAttr.DisplayName })
                .ToDictionary(a => a.Alias, a => a.DisplayName);

                var credentials = DB.Credentials_GetCredentials();
                // SSH accepts both credential types in the map, and the entry whose name equals
                // the stored credential name is preselected.
                this.ddlSshCredentials = new SelectList(
                    credentials
                        .Where(c => validCredentialAliases.ContainsKey(c.CredentialType_Name))
                        .OrderBy(c => c.Credential_Name)
                        .Select(c => new SelectListItem(c.Credential_Name, c.Credential_Id.ToString(), ssh?.CredentialName == c.Credential_Name, validCredentialAliases[c.CredentialType_Name]))
                );
                // PowerShell lists only credentials whose type name is "UsernamePassword", with
                // their labels looked up in the same alias map.
                this.ddlPsCredentials = new SelectList(
                    credentials
                        .Where(c => c.CredentialType_Name == "UsernamePassword")
                        .OrderBy(c => c.Credential_Name)
                        .Select(c => new SelectListItem(c.Credential_Name, c.Credential_Id.ToString(), ps?.CredentialName == c.Credential_Name, validCredentialAliases[c.CredentialType_Name]))
                );
                // An empty value means integrated authentication. It is preselected when the
                // stored agent has no credential name, which includes every server without a
                // PowerShell agent.
                this.ddlPsCredentials.Items.Insert(0, new SelectListItem("Integrated authentication", string.Empty, ps?.CredentialName == null));

                this.txtPsTempPath = new SimpleInput
                {
                    Value = ps?.TempPath,
                    ServerValidate = v =>
                    {
                        // The validator reads the agent type, so an empty temp path fails
                        // validation only when the PowerShell type is selected.
                        if (this.ddlAgentType.SelectedValue == "ps" && string.IsNullOrEmpty(v))
                            return new ValidationResults(false, "A temp path is required for the PowerShell agent.");

                        return new ValidationResults(true);
                    }
                };

                // The windows, ssh, ps and non-ps classes and the "remote" id set here are the
                // hooks RenderWhenAgentTypeChanges uses to show and hide fields.
                this.Controls.Add(
                    new SlimFormField(
                        "Server type:",
                        ddlAgentType,
                        new Div(
                            new InfoBlock(
                                "See ",
                                new A("https://docs.product.example/installation/agent-installation-guide", "Windows Agent installation instructions") { Target = "_blank", Style = "text-decoration: underline;" }
                            )
                            { BlockType = InfoBlockType.Hint, Solid = false }
                        )
                        { Class = "windows" },
                        new RenderJQueryDocReadyDelegator(this.RenderWhenAgentTypeChanges)
                    ),
                    new Div(
                        new SlimFormField("Hostname:", txtHost) { Classes = { "non-ps" } },
                        new SlimFormField("Port:", txtPort) { Classes = { "non-ps" } },
                        new SlimFormField("WSMan endpoint URL:", txtWsManUrl) { Classes = { "ps" }, HelpText = new LiteralHtml("The custom URL used to connect to the WS-MAN service on the remote host, including protocol, hostname, and port, e.g. \"http://host:5985/wsman\".<br/><br/>If left empty, the server name will be used as the host name.") },
                        new SlimFormField(
                            "Encryption type:",
                            ddlEncryptionType,
                            new RenderJQueryDocReadyDelegator(w =>
                            {
                                // Hides the three encryption fields and shows the one whose id
                                // equals the selected value. "None" has no matching field, so
                                // nothing shows. The trailing change() applies this on load.
                                w.Write("$('#" + ddlEncryptionType.ID + "').change(function(){ $('#enc-none,#enc-aes,#enc-ssl').hide(); var value = $('#" + ddlEncryptionType.ID + "').val(); $('#' + value).show(); }).change();");
                            })
                        ) { Classes = { "windows" } },
                        new SlimFormField("Force SSL:", chkRequireSsl) { ID = "enc-ssl", HelpText = "If this option is checked, the server must be configured to use SSL in the agent service's configuration, otherwise there will be a connection error when attempting to connect to the agent. If unchecked, connections may still use SSL if the server is configured for it.", Classes = { "windows" } },
                        new SlimFormField("AES encryption key:", txtEncryptionKey) { ID = "enc-aes", HelpText = "The encryption key must be exactly 32 hexidecimal characters and match the value stored in the agent service's configuration file.", Classes = { "windows" } },
                        new SlimFormField("Credentials:", new Div(ddlSshCredentials) { Style = "width: 80%; display: inline-block;" }, " ", new A(SelectCredentialTypePage.BuildUrl(CreateOrUpdateServerPage.BuildUrl(server?.Server_Id), validCredentialAliases.Keys.ToArray()), "create...")) { Classes = { "ssh" } },
                        new SlimFormField("Temp path:", txtSshTempPath) { Classes = { "ssh" } },
                        new SlimFormField("Credentials:", new Div(ddlPsCredentials) { Style = "width: 80%; display: inline-block;" }, " ", new A(EditCredentialPage.BuildUrl(null, typeof(UsernamePasswordCredentials), Context.Request.Url.AbsolutePath), "create...")) { Classes = { "ps" } },
                        new SlimFormField("Temp path:", txtPsTempPath) { HelpText = "The root path on the remote server where temp files for executions, extensions, and other agent operations will be stored.", Classes = { "ps" } },
                        new SlimFormField("Timeout (minutes):", txtPsTimeout) { HelpText = "If a remote WSMan session is still running after being unused for the number of minutes specified here, its hosting process will be forcibly terminated. You may need to lower this value if you get errors about files being locked, and you may need to raise this value if you have run very long-running operations on this agent.", Classes = { "ps" } },
                        new SlimFormField("Instance ID:", txtInstanceId) { Classes = { "windows" }, Visible = !string.IsNullOrEmpty(txtInstanceId.Value) }
                    )
                    { ID = "remote" }
                );
            }
            /// <summary>
            /// Rebuilt from the posted fields on each read, and serialized by the save handler.
            /// Every branch returns a new agent object, and the PowerShell branch can throw.
            /// </summary>
            public OtterAgent Agent
            {
                get
                {
                    // AES is used only when its type is chosen, and SSL is required only when the
                    // SSL type is chosen and the box is ticked. Choosing "None" therefore drops
                    // both, whatever the hidden fields hold.
                    if (this.ddlAgentType.SelectedValue == "windows")
                    {
                        return new TcpAgent
                        {
                            HostName = AH.CoalesceString(this.txtHost.Value, this.txtServerName.Value),
                            Port = AH.ParseInt(this.txtPort.Value) ?? PrivobexDefaultPort,
                            EncryptionKey = this.ddlEncryptionType.SelectedValue == "enc-aes" ? AgentEndpoint.ParseEncryptionKey(this.txtEncryptionKey.Value) : null,
                            SslRequired = this.ddlEncryptionType.SelectedValue == "enc-ssl" && this.chkRequireSsl.Checked,
                            InstanceId = AH.NullIf(this.txtInstanceId.Value?.Trim(), string.Empty)
                        };
                    }
                    else if (this.ddlAgentType.SelectedValue == "ssh")
                    {
                        // The credential is looked up by the selected id, and only its name and
                        // type name are stored on the agent.
                        var cred = DB.Credentials_GetCredential(AH.ParseInt(this.ddlSshCredentials.SelectedValue));

                        return new SshAgent
                        {
                            HostName = AH.CoalesceString(this.txtHost.Value, this.txtServerName.Value),
                            Port = AH.ParseInt(this.txtPort.Value) ?? 22,
                            CredentialName = cred?.Credential_Name,
                            CredentialTypeName = cred?.CredentialType_Name,
                            TempPath = this.txtSshTempPath.Value
                        };
                    }
                    else if (this.ddlAgentType.SelectedValue == "ps")
                    {
                        var cred = DB.Credentials_GetCredential(AH.ParseInt(this.ddlPsCredentials.SelectedValue));
                        // Backs up the temp path validator, so an agent is never built without a
                        // temp path even if validation was skipped.
                        if (string.IsNullOrEmpty(this.txtPsTempPath.Value))
                            throw new InvalidOperationException("PowerShell temp path is required.");

                        return new PowerShellAgent
                        {
                            CredentialName = cred?.Credential_Name,
                            ServerName = this.txtServerName.Value,
                            WSManUrl = this.txtWsManUrl.Value,
                            TempPath = this.txtPsTempPath.Value,
                            TimeoutMinutes = Math.Max(AH.ParseInt(this.txtPsTimeout.Value) ?? 0, 1)
                        };
                    }
                    else
                    {
                        // Any value that is not windows, ssh or ps, including "local", ends up
                        // here.
                        return new LocalAgent();
                    }
                }
            }

            /// <summary>
            /// Returns null for an empty configuration or for one that deserializes to a different
            /// agent type.
            /// </summary>
            private static TcpAgent TryGetTcpAgent(string config)
            {
                if (string.IsNullOrEmpty(config))
                    return null;

                return Persistence.DeserializeFromPersistedObjectXml(config) as TcpAgent;
            }
            private static SshAgent TryGetSshAgent(string config)
            {
                if (string.IsNullOrEmpty(config))
                    return null;

                return Persistence.DeserializeFromPersistedObjectXml(config) as SshAgent;
            }
            private static PowerShellAgent TryGetPowerShellAgent(string config)
            {
                if (string.IsNullOrEmpty(config))
                    return null;

                return Persistence.DeserializeFromPersistedObjectXml(config) as PowerShellAgent;
            }

            /// <summary>
            /// The key is parsed only when AES is selected, so leftover text in the hidden key box
            /// cannot block a save under another encryption type. Any parse error becomes the
            /// validation message.
            /// </summary>
            private ValidationResults ValidateEncryptionKey(string v)
            {
                try
                {
                    if (this.ddlEncryptionType.SelectedValue == "enc-aes")
                        AgentEndpoint.ParseEncryptionKey(v);
                }
                catch (Exception ex)
                {
                    return new ValidationResults(false, "Could not parse encryption key. The key must be exactly 32 hexidecimal characters. Error was: " + ex.Message);
                }

                return new ValidationResults(true);
            }

            /// <summary>
            /// Emits a change handler that first hides every type-specific group and then shows
            /// only the selected type's group. The final line triggers it once on load so the
            /// initial view matches the preselected type.
            /// </summary>
            private void RenderWhenAgentTypeChanges(System.IO.TextWriter w)
            {
                //hide windows and ssh options
                w.Write("$('#" + this.ddlAgentType.ID + "').change(function(){");
                // Everything is reset before showing, so switching types never leaves another
                // type's fields visible.
                w.Write("$('#remote').hide();");
                w.Write("$('.windows').hide();");
                w.Write("$('.ssh').hide();");
                w.Write("$('.ps').hide();");
                w.Write("$('.non-ps').show();");

                w.Write("var value = $(this).val();");

                // The local type shows no remote fields at all.
                w.Write("if(value != 'local') {");
                w.Write("$('#remote').show();");

                w.Write("if(value == 'windows') {");
                w.Write("$('.windows').show();");

                // Reruns the encryption handler so only the field for the current encryption type
                // reappears after the windows group is shown.
                w.Write("$('#" + this.ddlEncryptionType.ID + "').change();");

                w.Write($"$('#{this.txtPort.ID}').attr('placeholder', '{PrivobexDefaultPort}');");
                // PowerShell connects through the WSMan URL, so hostname and port, both marked
                // non-ps, are hidden.
                w.Write("} else if (value == 'ps') {");
                w.Write("$('.ps').show();");
                w.Write("$('.non-ps').hide();");
                // Any remaining non-local value is treated as SSH, whose port placeholder is 22,
                // matching the Agent getter's SSH default.
                w.Write("} else {");
                w.Write("$('.ssh').show();");

                w.Write("$('#" + this.txtPort.ID + "').attr('placeholder', '22');");
                w.Write("}"); //end else

                w.Write("}"); //end if local

                w.Write("});");

                //trigger change on load
                w.Write("$('#" + this.ddlAgentType.ID + "').change();");
            }
        }
    }
}
