/*
 * Provides a modal page that creates a server role or edits the one named by the optional
 * query-string id, covering its name, description and raft. The page loads the role once and
 * builds the form. A local function, RenameWarning, fills the warning box on first render and
 * again on each raft postback. Saving writes the role inside a database transaction. When an
 * existing role is renamed and its raft is unchanged, the page also moves the role's configuration
 * plan. For a database raft this happens inside the same transaction; for a writable non-database
 * raft it happens after commit, through the raft repository, if the checkbox is ticked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    /// <summary>
    /// Displays controls to edit roles.
    /// </summary>
    [PageTitle("Create Server Role")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [Privobex.Web.PageFree.CanonicalUrl("/roles/edit")]
    [SecuredTaskRequired(Privobex.Security.OtterSecuredTask.Roles_Manage)]
    internal sealed class EditServerRolePage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        public static string BuildUrl(int? serverRoleId = null) => HttpArgumentProvider.BuildUrl<EditServerRolePage>(Arg("ServerRoleId", serverRoleId));

        protected override void CreateChildControls()
        {
            // When role is null the page stays in create mode and keeps the title from the
            // attribute.
            var role = DB.ServerRoles_GetServerRole(this.ServerRoleId);
            if (role != null)
                this.Title = "Edit " + role.ServerRole_Name + " Server Role";

            var txtName = new AhTextInput
            {
                Required = true,
                Value = role?.ServerRole_Name,
                ServerValidate = value =>
                {
                    // The name must be unique after trimming, compared case-insensitively,
                    // ignoring the role being edited. For a new role the id comparison is against
                    // null, so any match fails; for example "Web " is rejected if "web" exists.
                    if (DB.ServerRoles_GetServerRolesSlim().Any(sr => string.Equals(sr.ServerRole_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && sr.ServerRole_Id != role?.ServerRole_Id))
                        return new ValidationResults(false, "Server roles must have a unique name");

                    return CommonNameValidator.ServerRole(value);
                }
            };
            var txtDescription = new AhTextArea { Value = role?.Description_Text, Placeholder = "None", Rows = 4 };
            var rafts = DB.Rafts_GetRafts();

            var chkAttemptRename = new AhCheckboxInput { LabelText = "Attempt to rename the raft's configuration plan after renaming" };

            var ctlRenameWarning = new InfoBox { Visible = this.ServerRoleId != null, BoxType = InfoBoxType.Warning};
            // The field is declared before the local function that captures it. It is assigned
            // before the first call to RenameWarning.
            SelectList ddlRaft = null;
            void RenameWarning()
            {
                // In create mode there is nothing to rename, so no warning is shown.
                if (this.ServerRoleId == null)
                {
                    ctlRenameWarning.Visible = false;
                    return;
                }

                // The warning's content is cleared on every call, so each postback rebuilds it
                // from scratch.
                var raftId = AH.ParseInt(ddlRaft.SelectedValue);
                ctlRenameWarning.Controls.Clear();
                if (raftId == null)
                {
                    ctlRenameWarning.Visible = false;
                    return;
                }

                // A raft other than the role's stored raft gets the orphan message, and the
                // function returns before any repository is created.
                if(raftId != role.Raft_Id)
                {
                    ctlRenameWarning.Visible = true;
                    ctlRenameWarning.Controls.Add(new P("Changing the raft will cause its configuration plan to be orphaned in the old raft. Orphaned plans are accessible from the Configuration Plans overview page."));
                    return;
                }

                // The repository is disposed when the local function returns. Database rafts need
                // no warning because their plan is renamed in the save transaction.
                using var raft = Factory.CreateRaft(raftId.Value);
                if (raft is DatabaseRaftRepository)
                {
                    ctlRenameWarning.Visible = false;
                    return;
                }

                ctlRenameWarning.Visible = true;
                if (raft.IsReadOnly)
                {
                    ctlRenameWarning.Controls.Add(new P("Renaming this server role will cause its configuration plan to be orphaned because the associated raft is read-only. If renamed, the orphaned plan will be accessible from the Configuration Plans overview page."));
                    return;
                }

                // This is the only place the checkbox is added, so it is offered only for writable
                // non-database rafts.
                ctlRenameWarning.Controls.Add(
                    new P("Renaming a server role will cause its configuration plan to be orphaned. If renamed, the orphaned plan will be accessible from the Configuration Plans overview page."),
                    chkAttemptRename
                );
            }

            ddlRaft = new SelectList(rafts.OrderBy(r => r.Raft_Name).Select(r => new SelectListItem(r.Raft_Name, r.Raft_Id.ToString())))
            {
                // The postback reruns RenameWarning, so the warning tracks the selected raft.
                AutoPostBack = true,
                SelectedValue = role?.Raft_Id?.ToString(),
                SelectedValueChangedAsync = () => { RenameWarning();  return Task.CompletedTask; }
            };

            RenameWarning();

            // The raft field is hidden only when exactly one raft exists and it has the default
            // name. For example, [Default] hides it, while [Default, Other] shows it.
            var showRaft = !rafts.Any(r => string.Equals(r.Raft_Name, RaftRepository2.DefaultName, StringComparison.OrdinalIgnoreCase)) || rafts.Count != 1;

            var btnRename = new PostBackButtonLink
            {
                InnerText = "Save Server Role",
                ClickAsync = async () =>
                {
                    // With the field hidden, a null raft id is saved.
                    var raftId = showRaft ? AH.ParseInt(ddlRaft.SelectedValue) : null;
                    RaftRepository2 newRaft = null;
                    bool isDatabaseRaft = false;
                    // This counts as a rename only when editing and the trimmed new name differs
                    // ordinally from the stored name, so a change of case alone counts.
                    if(role != null && !string.Equals(txtName.Value.Trim(), role.ServerRole_Name))
                    {
                        // The plan moves only if the raft is unchanged; with the field hidden, the
                        // default raft is used.
                        if(!showRaft || AH.ParseInt(ddlRaft.SelectedValue) == role.Raft_Id)
                        {
                            newRaft = raftId == null ? Factory.CreateDefaultRaft() : Factory.CreateRaft(raftId.Value);
                            if (newRaft is DatabaseRaftRepository)
                            {
                                isDatabaseRaft = true;
                            }
                            else if (!newRaft.IsReadOnly)
                            {
                                // For a non-database raft this flag marks that the plan should be
                                // moved through the repository after commit, and only if the user
                                // ticked the checkbox.
                                isDatabaseRaft = chkAttemptRename.Checked;
                            }
                        }
                    }

                    using (newRaft)
                    {
                        using (var context = new DB.Context())
                        {
                            context.BeginTransaction();
                            // Existing dependencies are read back and passed as a comma-separated
                            // list so the update keeps them; a new role passes null.
                            var serverRoleDependencies = role == null ? null : string.Join(",", context.ServerRoles_GetServerRoleDependencies(this.ServerRoleId).Select(d => d.DependsOn_ServerRole_Id));
                            await context.ServerRoles_CreateOrUpdateServerRoleAsync(txtName.Value.Trim(), txtDescription.Value, raftId, DependsOnServerRoleIds_Csv: serverRoleDependencies, ServerRole_Id: this.ServerRoleId);

                            // This rename shares the role update's transaction. It runs only when
                            // no plan already has the new name and a plan with the old name
                            // exists.
                            if (isDatabaseRaft && newRaft is DatabaseRaftRepository rDb)
                            {
                                var exists = await context.Rafts_GetRaftItemsAsync(rDb.RaftId, (int)RaftItemType.ServerRoles, txtName.Value.Trim(), false);
                                var existing = await context.Rafts_GetRaftItemsAsync(rDb.RaftId, (int)RaftItemType.ServerRoles, role.ServerRole_Name, false);
                                var oldPlanRow = existing.FirstOrDefault();
                                var oldPlanId = oldPlanRow?.RaftItem_Id;
                                if (!exists.Any() && oldPlanId != null)
                                    await context.Rafts_RenameRaftItemAsync(oldPlanId, txtName.Value.Trim());
                                // Clearing the flag skips the repository copy below, which is
                                // meant for non-database rafts.
                                isDatabaseRaft = false;
                            }

                            // The role update is committed here, before any repository work, so a
                            // later plan failure does not undo the rename.
                            context.CommitTransaction();
                        }

                        if(isDatabaseRaft)
                        {
                            // If no plan exists under the old name, nothing is moved.
                            var file = await newRaft.GetRaftItemAsync(RaftItemType.ServerRoles, role.ServerRole_Name);
                            if(file != null)
                            {
                                try
                                {
                                    // The old item is deleted and then rewritten under the new
                                    // name with its original contents, timestamp and author, then
                                    // committed as the current user.
                                    await newRaft.DeleteRaftItemAsync(RaftItemType.ServerRoles, role.ServerRole_Name);
                                    // write with the new role name
                                    await newRaft.WriteRaftItemAsync(RaftItemType.ServerRoles, txtName.Value.Trim(), file.ReadAllBytes(), file.LastWriteTime, file.ModifiedByUser);
                                    await newRaft.CommitAsync(WebUserContext.UserInfo);
                                }
                                catch(Exception ex)
                                {
                                    // Failures are only logged; the role rename has already been
                                    // committed.
                                    Privobex.Diagnostics.LogSink.LogError(this, "Failed to rename configuration plan: " + ex.Message, ex);
                                }
                            }
                        }
                    }

                    // The modal closes and navigates to the details page for the entered name.
                    this.CloseModalWindow(ServerRoleDetailsPage.BuildUrl(txtName.Value));
                }
            };

            // The warning box comes before the fields, and the raft field follows showRaft.
            this.MainContent.Add(
                ctlRenameWarning,
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Raft:", ddlRaft) { Visible = showRaft },
                new ActionButtonContainer(
                    btnRename,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
