/*
 * Lets a user choose which other server roles a role depends on, and saves that list. The role and
 * its current dependencies are loaded in one short-lived database context, with a 404 if the role
 * is missing. A tag box offers every other role, with the current dependencies preselected. Saving
 * opens a second context in a transaction, re-reads the role and its servers, and rewrites the
 * role with the chosen dependency ids. A database error mentioning a circular dependency shows an
 * error box instead of closing the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Web.Controls;
using Privobex.Otter.Web.Controls.Extensions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.ServerRoles
{
    /// <summary>
    /// Assign dependent roles to a role
    /// </summary>
    [CanonicalUrl("/roles/edit-dependencies")]
    [PageTitle("Edit Server Role Dependencies")]
    [ModalPage(MinimumWidth = 500, MinimumHeight = 300)]
    [SecuredTaskRequired(OtterSecuredTask.Roles_Manage)]
    internal sealed class EditServerRoleDependenciesPage : OtterSimplePage
    {
        [QueryStringArgument]
        public int ServerRoleId { get; set; }

        public static string BuildUrl(int serverRoleId) => HttpArgumentProvider.BuildUrl<EditServerRoleDependenciesPage>(Arg("ServerRoleId", serverRoleId));

        protected override void CreateChildControls()
        {
            ServerRoles_Extended role;
            List<ServerRoleDependencies_Extended> dependencies;
            using (var db = new DB.Context())
            {
                role = db.ServerRoles_GetServerRole(this.ServerRoleId);
                if (role == null)
                    throw new Privobex.Web.HttpException(404, "Invalid server role ID.");

                dependencies = db.ServerRoles_GetServerRoleDependencies(this.ServerRoleId).ToList();
            }

            this.Title = "Edit " + role.ServerRole_Name + " Dependencies";

            var txtDependentRoles = new FilteredServerRoleTagTextBox(role.ServerRole_Name);
            txtDependentRoles.SelectedTags.AddRange(dependencies.Select(d => d.DependsOn_ServerRole_Name));

            // This box stays hidden until a save is rejected. The handler then makes it visible
            // and returns, so the modal stays open with the error shown.
            var ctlCircularDependencyError = new InfoBox(InfoBoxType.Error, "The specified dependencies would cause a circular dependency.") { Visible = false };
            var btnOkay = new PostBackButtonLink("Save", () =>
            {
                using (var context2 = new DB.Context())
                {
                    try
                    {
                        context2.BeginTransaction();
                        var updatedRole = context2.ServerRoles_GetServerRole(this.ServerRoleId);
                        // The role's current server ids are passed back unchanged, so this save
                        // changes only the dependency list. The name, description and Raft_Id come
                        // from the fresh read on the line above.
                        var servers = context2.Servers_SearchServers(role.ServerRole_Id, null, null, null, null).Servers_Extended.Select(s => s.Server_Id).ToList();
                        context2.ServerRoles_CreateOrUpdateServerRole(updatedRole.ServerRole_Name, updatedRole.Description_Text, updatedRole.Raft_Id, string.Join(",", servers), txtDependentRoles.SelectedServerRoleIdsCsv, null, this.ServerRoleId);
                        context2.CommitTransaction();
                    }
                    catch (global::System.Data.Common.DbException ex) when (ex.Message?.IndexOf("Circular") >= 0)
                    {
                        ctlCircularDependencyError.Visible = true;
                        return;
                    }
                }
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                ctlCircularDependencyError,
                new SlimFormField("Server role:", role.ServerRole_Name),
                new SlimFormField("Dependencies:", txtDependentRoles),
                new ActionButtonContainer(btnOkay, new CloseModalButtonLink())
            );
        }

        private sealed class FilteredServerRoleTagTextBox : TagTextBox
        {
            private Dictionary<string, int> idsByName;

            /// <summary>
            /// Every role except the one being edited is offered, compared without regard to case,
            /// so a role cannot list itself. Names are keys in a case-insensitive map, so two roles
            /// whose names differ only by case would make ToDictionary throw.
            /// </summary>
            public FilteredServerRoleTagTextBox(string excluded) : base()
            {
                this.idsByName = DB.ServerRoles_GetServerRolesSlim()
                    .Where(r => !string.Equals(r.ServerRole_Name, excluded, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(
                        e => e.ServerRole_Name,
                        e => e.ServerRole_Id,
                        StringComparer.OrdinalIgnoreCase
                    );

                this.Tags = this.idsByName.Keys.ToList();
            }

            /// <summary>
            /// Maps each selected tag back to its role id; for example, tags Web and Db with ids 4
            /// and 9 give "4,9". A tag not found in the map throws.
            /// </summary>
            public string SelectedServerRoleIdsCsv => string.Join(",", this.SelectedTags.Select(t => this.idsByName[t].ToString()));
        }
    }
}
