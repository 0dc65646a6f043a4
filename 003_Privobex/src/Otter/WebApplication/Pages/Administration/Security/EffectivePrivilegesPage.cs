/*
 * Builds a modal page that lists the secured tasks granted to a chosen principal, optionally
 * within one environment. The principal can be a directory user, a directory group, or one of the
 * built-in Everyone, Authenticated or Anonymous entries. The user and group pickers search the
 * directory as the admin types, and the environment list comes from the database. On postback, the
 * selection becomes a user object that the TaskChecker created at page build evaluates, and the
 * resulting task names are shown sorted or replaced by a message.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [PageTitle("View Effective Privileges")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/security/privileges/view-effective")]
    internal sealed class EffectivePrivilegesPage : OtterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        public static string BuildUrl(string userName = null)
        {
            return HttpArgumentProvider.BuildUrl<EffectivePrivilegesPage>(Arg("UserName", userName));
        }

        protected override void CreateChildControls()
        {
            var checker = new TaskChecker();
            // "U" and "G" are markers that reveal a directory picker; the other three values are
            // the built-in principals' own names, which the postback branches compare against.
            var ddlUserGroup = new Select(new Option("Specific User...", "U"), new Option("Specific Group...", "G"),
                new Option("All Users (Everyone)", UserDirectory.EveryoneGroup.Name),
                new Option("Logged-in Users (Authenticated)", UserDirectory.AuthenticatedGroup.Name),
                new Option("Anonymous", UserDirectory.AnonymousUser.Name));
            var ddlUser = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    // Drops everything from the first '@' onward, so "abc@xyz" is searched as
                    // "abc".
                    if (searchTerm.Contains('@')) searchTerm = searchTerm.Substring(0, searchTerm.IndexOf('@'));
                    // The matches are materialized into a list before being projected into
                    // options.
                    List<IUserDirectoryUser> list = [.. WebSecurity.FindUsers(searchTerm)];
                    return list.Select(u => new Option(u.Name, u.Name)).ToAsyncEnumerable();
                }
            };
            var ddlGroup = new Select2
            {
                GetOptionsAsync = (searchTerm, context) =>
                {
                    if (searchTerm.Contains('@')) searchTerm = searchTerm.Substring(0, searchTerm.IndexOf('@'));
                    List<IUserDirectoryGroup> list = [.. WebSecurity.FindGroups(searchTerm)];
                    return list.Select(g => new Option(g.Name, g.Name)).ToAsyncEnumerable();
                }
            };
            // Option values are environment ids as strings, and the list is ordered by environment
            // name.
            var ddlEnvironment = new Select2(from a in DB.Environments_GetEnvironments() orderby a.Environment_Name select new Option(a.Environment_Name, a.Environment_Id.ToString())) { ID = "ddlEnvironment" };
            // Inserted at index 0 with an empty value to stand for no environment.
            ddlEnvironment.Items.Insert(0, new Option("«no environment (global access)»", ""));
            var ctlContainer = new Div { ID = "ctlContainer", Style = "margin-top: 10px;" };
            // Each picker is visible only while its matching type value is selected.
            var ctlUser = new Hideable(new SlimFormField("User:", ddlUser));
            ctlUser.Add(Hideable.ShowIf(ddlUserGroup, "U"));
            var ctlGroup = new Hideable(new SlimFormField("Group:", ddlGroup));
            ctlGroup.Add(Hideable.ShowIf(ddlUserGroup, "G"));
            this.MainContent.Add(
                new SlimFormField("Type:", ddlUserGroup),
                ctlUser,
                ctlGroup,
                new SlimFormField("Environment:", ddlEnvironment),
                ctlContainer,
                new ActionButtonContainer(
                    new PostBackButtonLink("View Privileges", () =>
                    {
                        IEnumerable<OtterSecuredTask> taskIds;
                        if (ddlUserGroup.SelectedValue == "U")
                        {
                            var user = WebSecurity.GetUser(ddlUser.SelectedValue);
                            // An unknown user name produces the same message as a user with no
                            // privileges.
                            if (user == null)
                            {
                                ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                return;
                            }

                            taskIds = checker.GetEffectivePrivileges(user, AH.ParseInt(ddlEnvironment.SelectedValue));
                        }
                        else if (ddlUserGroup.SelectedValue == "G")
                        {
                            var group = WebSecurity.GetGroup(ddlGroup.SelectedValue);
                            if (group == null)
                            {
                                ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                                return;
                            }

                            // The group is wrapped as a pseudo-user whose name is the group's name
                            // and whose only group membership is itself, so the checker sees
                            // exactly what that group is granted.
                            taskIds = checker.GetEffectivePrivileges(new BasicUserInfo(group.Name, group.DisplayName, null, new[] { group.Name }), AH.ParseInt(ddlEnvironment.SelectedValue));
                        }
                        else if (ddlUserGroup.SelectedValue == UserDirectory.AnonymousUser.Name)
                        {
                            // Anonymous is passed without any group list.
                            taskIds = checker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue), AH.ParseInt(ddlEnvironment.SelectedValue));
                        }
                        else
                        {
                            // Everyone and Authenticated are wrapped as principals that belong to
                            // a group of their own name.
                            taskIds = checker.GetEffectivePrivileges(new BasicUserInfo(ddlUserGroup.SelectedValue, ddlUserGroup.SelectedValue, null, new[] { ddlUserGroup.SelectedValue }), AH.ParseInt(ddlEnvironment.SelectedValue));
                        }

                        // Count enumerates the result; the list below enumerates it again.
                        if (taskIds.Count() <= 0)
                        {
                            ctlContainer.Controls.Add(new P("No privileges for the specified context."));
                            return;
                        }

                        var controls = ctlContainer.Controls;
                        // Items are ordered by the enum's name string and shown as raw enum names,
                        // for example Admin_ConfigureOtter.
                        var ul = new Ul(from t in (from t in taskIds select new { enumValue = t, name = t.ToString() }) orderby t.name select new Li(t.name));
                        ul.Classes.Add("block-list");
                        controls.Add(ul);
                    }),
                    new CloseModalButtonLink { InnerText = "Close" }));
        }
    }
}
