/*
 * Lets an administrator grant privileges, or restrictions when GrantDeny is "D", to users, groups
 * or built-in principals for a set of roles, optionally tied to one environment. The type dropdown
 * decides which picker is shown and how each chosen name is resolved into a directory principal on
 * save. The roles list read at build time is shared by the tag box, the environment validator and
 * the save handler, which maps tag names back to role ids. Saving writes one privilege row per
 * principal and role pair, then clears the cached user context and closes the modal.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.Privileges
{
    [PageTitle("Add Privilege")]
    [ModalPage(MinimumHeight = 400, MinimumWidth = 640)]
    [CanonicalUrl("/administration/security/privileges/add")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class AddPrivilegePage : OtterSimplePage
    {
        [QueryStringArgument]
        public string? GrantDeny { get; set; }

        /// <summary>
        /// A null grantDeny still builds a URL, and the page then treats it as a grant.
        /// </summary>
        public static string BuildUrl(string? grantDeny) => HttpArgumentProvider.BuildUrl<AddPrivilegePage>(Arg(nameof(GrantDeny), grantDeny));

        protected override void CreateChildControls()
        {
            if (this.GrantDeny == "D")
                this.Title = "Add Restriction";
            // isFreeEdition is read here but nothing below uses it.
            bool isFreeEdition = LicensingInformation.IsFreeEditionOrInvalid; 

            // The first two options are markers that reveal a picker, while the last three carry
            // the built-in principal's own name as their value.
            var ddlUserGroup = new Select(
                new Option("Specific Users...", "U"),
                new Option("Specific Groups...", "G"),
                new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", UserDirectory.AnonymousUser.Name)            
            );
            var ddlUser = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    // Everything from the first "@" onward is dropped before the directory search,
                    // so "abc@x" searches for "abc".
                    if (searchTerm?.Contains("@") == true)
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                    var users = WebSecurity.FindUsers(searchTerm).ToList();
                    return users.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
                },
                AllowMultiple = true,
            };
            var ddlGroup = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    if (searchTerm?.Contains("@") == true)
                        searchTerm = searchTerm[..searchTerm.IndexOf("@")];
                    var groups = WebSecurity.FindGroups(searchTerm).ToList();
                    return groups.Select(
                        g => new Option(g.Name, g.Name)
                    ).ToAsyncEnumerable();
                },
                AllowMultiple = true,
            };
            var environments = DB.Environments_GetEnvironments();
            // The "(any)" entry has an empty value, which the Tasks validator treats as "no
            // environment".
            var ddlEnvironment = new Select2(new Option("(any)", ""));
            ddlEnvironment.Items.AddRange(environments.Select(f => new Option(f.Environment_Name, f.Environment_Id.ToString())).ToArray());
            var roles = DB.Security_GetRoles();
            // Role names are sorted alphabetically to give the tag box a stable order.
            var ctlRoles = new TagTextBox2(roles.Select(r => r.Role_Name).OrderBy(r => r));

            var btnSave = new PostBackButtonLink(
                this.GrantDeny == "D" ? "Save Restriction" : "Save Privilege",
                () =>
                {
                    // This rejects the save when the Tasks validator below has failed, so
                    // non-scopable roles are never written with an environment.
                    if (!this.IsValid)
                        return;

                    int? environmentId = environmentId = AH.ParseInt(ddlEnvironment.SelectedValue);

                    // Tags matching no role name drop out of the join. The query is deferred and
                    // runs again for each principal in the loop below.
                    var roleIds = from t in ctlRoles.SelectedTags
                                  join r in roles on t equals r.Role_Name
                                  select r.Role_Id;

                    var users = AH.Switch<string, IEnumerable<string>>(ddlUserGroup.SelectedValue)
                        .Case("U", ddlUser.SelectedValues)
                        .Case("G", ddlGroup.SelectedValues)
                        .Default(new[] { ddlUserGroup.SelectedValue })
                        .End();

                    // A "U" name is resolved with GetUser and a "G" name with GetGroup. Any other
                    // name must match a built-in principal, ignoring case. A name that resolves to
                    // nothing leaves user null and is skipped without an error.
                    foreach (string userName in users)
                    {
                        IUserDirectoryPrincipal? user = null;
                        if (ddlUserGroup.SelectedValue == "U")
                            user = WebSecurity.GetUser(userName);
                        else if (ddlUserGroup.SelectedValue == "G")
                            user = WebSecurity.GetGroup(userName);
                        else if (string.Equals(userName, UserDirectory.AnonymousUser.Name, System.StringComparison.OrdinalIgnoreCase))
                            user = UserDirectory.AnonymousUser;
                        else if (string.Equals(userName, UserDirectory.EveryoneGroup.Name, System.StringComparison.OrdinalIgnoreCase))
                            user = UserDirectory.EveryoneGroup;
                        else if (string.Equals(userName, UserDirectory.AuthenticatedGroup.Name, System.StringComparison.OrdinalIgnoreCase))
                            user = UserDirectory.AuthenticatedGroup;

                        if (user != null)
                        {
                            foreach (int roleId in roleIds)
                                DB.Security_AddPrivilege(
                                    null,
                                    user.Name,
                                    user is IUserDirectoryUser ? "U" : "G",
                                    roleId,
                                    environmentId,
                                    this.GrantDeny ?? "G"
                                );
                        }
                    }
                    // This runs once, after every privilege row has been written.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            );
            this.MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup),
                new Hideable(new SlimFormField("User:", ddlUser)) { Hideable.ShowIf(ddlUserGroup, "U") },
                new Hideable(new SlimFormField("Group:", ddlGroup)) { Hideable.ShowIf(ddlUserGroup, "G") },
                new SlimFormField("Environment:", ddlEnvironment),
                new SlimFormField("Tasks:", ctlRoles, new SimpleServerValidator(() =>
                {
                    // This finds selected roles that cannot be environment-scoped. For example, if
                    // an environment is chosen and tag "R" names a role whose
                    // EnvironmentScopable_Indicator is false, validation fails with "R cannot be
                    // scoped to an environment."
                    var roleNames = Enumerable.Join(
                        ctlRoles.SelectedTags,
                        roles,
                        t => t,
                        r => r.Role_Name,
                        (t, r) => new { t, r }
                    )
                    .Where(a => !a.r.EnvironmentScopable_Indicator)
                    .Select(a => a.r.Role_Name);
                    if (!string.IsNullOrEmpty(ddlEnvironment.SelectedValue) && roleNames.Any())
                    {
                        return new ValidationResults(false, string.Join(", ", roleNames) + " cannot be scoped to an environment.");
                    }
                    // With no environment, or with only scopable roles, validation passes.
                    return true;
                })),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
