/*
 * Builds a modal form that grants tasks (roles) to selected principals, or restricts them when
 * Deny is true, optionally scoped to one environment. Roles and environments are loaded once while
 * the controls are built, and the save callback reuses those lists. On save, each picked principal
 * is resolved against the user directory, and one privilege row is written per principal and role.
 * A hidden input carries a flag across postbacks, so the first save that mixes non-scopable roles
 * with an environment only shows a warning; a second save goes through. After writing, the web
 * user cache is invalidated and the modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("Add Permission")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/security/privileges/add")]
    internal sealed class AddPrivilegePage : OtterSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public bool? Deny { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DirectoryId { get; set; }

        /// <summary>
        /// Produces this page's URL from the two optional query arguments, which are matched to the
        /// Deny and DirectoryId properties by name.
        /// </summary>
        public static string BuildUrl(bool? deny = null, int? directoryId = null)
        {
            return HttpArgumentProvider.BuildUrl<AddPrivilegePage>(
                Arg(nameof(Deny), deny),
                Arg(nameof(DirectoryId), directoryId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            if (this.Deny == true)
            {
                this.Title = "Add Restriction";
            }

            var hiddenScopeWarning = new AhHiddenInput();

            // The resolved id drives both the principal picker and the later directory lookup;
            // when the query omits it, the configured web user directory is used.
            int directoryId = this.DirectoryId ?? OtterConfig.Web.UserDirectoryId;
            var ctlPrincipals = new PrincipalPicker
            {
                DirectoryId = directoryId,
                AllowMultiple = true
            };

            List<Privobex.Otter.Data.Tables.Roles> allRoles;
            IList<Privobex.Otter.Data.Tables.Environments_Extended> allEnvs;
            using (var db = new DB.Context())
            {
                var rolesOutput = await db.Security_GetRolesAsync();
                allRoles = rolesOutput.Roles.OrderBy(r => r.Role_Name).ToList();
                allEnvs = await db.Environments_GetEnvironmentsAsync();
            }

            var ddlEnvironments = new SelectList();
            // The "(any)" entry comes first and carries an empty value instead of an environment
            // id.
            ddlEnvironments.Items.Add(new SelectListItem("(any)", ""));
            ddlEnvironments.Items.AddRange(
                allEnvs.Select(f => new SelectListItem(f.Environment_Name, f.Environment_Id.ToString())).ToArray()
            );

            var ctlRoles = new TagTextBox(allRoles.OrderBy(r => r.Role_Name).Select(r => r.Role_Name), Enumerable.Empty<string>());

            var scopeWarning = new InfoBox() { BoxType = InfoBoxType.Warning, Visible = false };

            string fieldName = this.Deny == true ? "Save Restriction" : "Save Privilege";
            var btnSave = new PostBackButtonLink(fieldName, () =>
            {
                if (!this.IsValid)
                    return;

                int? environmentId = AH.ParseInt(ddlEnvironments.SelectedValue);
                // Deferred query, evaluated again for every principal in the save loop. The group
                // join followed by "from r in g" keeps only tags that match a role name, so with
                // tags "A" and "X" where only role "A" exists, it yields just A's id.
                var rolesToSave = from t in ctlRoles.SelectedTags
                                    join r in allRoles on t equals r.Role_Name into g
                                    from r in g
                                    select r.Role_Id;

                // Picks the chosen roles whose EnvironmentScopable_Indicator is false; these are
                // the roles listed in the warning.
                var rolesWithEnvironmentScope = from t in ctlRoles.SelectedTags
                                                join r in allRoles on t equals r.Role_Name into g
                                                from r in g
                                                where r.EnvironmentScopable_Indicator == false
                                                select r;
                // The warning applies only when an environment with a positive id is selected.
                if (rolesWithEnvironmentScope.Count() > 0 && environmentId != null && environmentId > 0)
                {
                    // On the first click, the code fills the warning, sets the hidden flag and
                    // returns without saving. The flag posts back with the form, so the next click
                    // skips this branch and saves.
                    if (hiddenScopeWarning?.Value != "true")
                    {
                        scopeWarning.Controls.Clear();
                        scopeWarning.Controls.Add(
                            new Span($"The following tasks do not allow scoping, if you {(this.Deny == true ? "save this restriction" : "save this privilege")} these will save without the environment scope."),
                            new Ul(rolesWithEnvironmentScope.Select(r => new Li(r.Role_Name)))
                       );
                        scopeWarning.Visible = true;
                        hiddenScopeWarning.Value = "true";
                        return;
                    }
                }

                // Resets the flag so a later save with different choices warns again.
                hiddenScopeWarning.Value = "false";
                scopeWarning.Visible = false;
                var ud = Factory.CreateUserDirectory(directoryId);

                foreach (string p in ctlPrincipals.SelectedPrincipals)
                {
                    // The group lookup runs before the user lookup, so a name that exists as both
                    // resolves to the group.
                    IUserDirectoryPrincipal u = (IUserDirectoryPrincipal)ud.TryGetGroup(p) ?? ud.TryGetUser(p);

                    // handle special principals
                    if (string.Equals(p, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                        u = UserDirectory.AnonymousUser;
                    if (string.Equals(p, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                        u = UserDirectory.EveryoneGroup;
                    if (string.Equals(p, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                        u = UserDirectory.AuthenticatedGroup;

                    // Names that are neither found in the directory nor special are skipped
                    // without any message.
                    if (u == null)
                        continue;

                    foreach (int roleId in rolesToSave)
                    {
                        // The row takes this.DirectoryId exactly as given in the query, which can
                        // be null, while the lookup above used the resolved id. The principal type
                        // is "U" for users and "G" otherwise, and the final argument is "D" for a
                        // restriction or "G" for a grant.
                        DB.Security_AddPrivilege(
                            null,
                            this.DirectoryId,
                            u.Name,
                            u is IUserDirectoryUser ? "U" : "G",
                            roleId,
                            environmentId,
                            this.Deny == true ? "D" : "G"
                        );
                    }
                }

                // Clears the cached web user context once every row has been written, before the
                // modal closes.
                WebUserContext.InvalidateCache();
                this.CloseModalWindow();
            });

            this.MainContent.Add(
                new SlimFormField("Principals:", ctlPrincipals),
                new SlimFormField("Tasks:", ctlRoles),
                new SlimFormField("For Environment:", ddlEnvironments),
                hiddenScopeWarning,
                scopeWarning,
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
