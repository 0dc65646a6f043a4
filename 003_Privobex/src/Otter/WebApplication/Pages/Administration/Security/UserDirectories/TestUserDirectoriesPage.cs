/*
 * Builds a modal admin form that runs one of five checks (validate a login, load a user, load a
 * group, search users, search groups) against one chosen user directory or against all active
 * directories at once. Each button's postback handler hands a lambda to the local
 * RunTestDirectoryAsync. That helper obtains a directory from
 * CreateUserDirectoryOrAllUserDirectories, lets the lambda write into the shared results div,
 * turns exceptions into an error box, shows any captured log messages and then reveals the div.
 * The "all" choice is served by MultiUserDirectoriesShim, which forwards every call to
 * WebSecurity.
 */
using System.Text;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using WebSecurity = Privobex.Otter.Web.Security.WebSecurity;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;

[ModalPage]
[PageTitle("Test User Directories")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/test-user-directories")]
internal sealed class TestUserDirectoriesPage : OtterSimplePage
{
    /// <summary>
    /// The page takes no HTTP arguments, so the link carries no preselected directory or test type.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TestUserDirectoriesPage>();

    /// <summary>
    /// Every control is a local captured by the button closures below, so each handler reads the
    /// values posted with its own click.
    /// </summary>
    protected override void CreateChildControls()
    {
        this.MainContent.Add(InfoBox.Info("This tool allows you to test your current user directories functionality."));

        // These option values are the keys passed to Hideable.ShowIf further down, both for the
        // input panels and for the buttons. Renaming one means changing its panel and its button
        // as well.
        var ddlTestType = new SimpleHtml.Select(
            new SimpleHtml.Option("Login with user name and password", "login"),
            new SimpleHtml.Option("Load user by user name", "loadUser"),
            new SimpleHtml.Option("Load group by group name", "loadGroup"),
            new SimpleHtml.Option("Search for users", "searchUser"),
            new SimpleHtml.Option("Search for groups", "searchGroup")
        );

        // The value "0" means every active directory, and any other value is a directory Id.
        // CreateUserDirectoryOrAllUserDirectories also treats a value that does not parse as 0.
        var ddlUserDirectories = new SimpleHtml.Select(
            new SimpleHtml.Option("All Active Directories", "0"),
            from d in WebSecurity.UserDirectories.Value
            select new SimpleHtml.Option(d.Item1.UserDirectory_Name, d.Item1.UserDirectory_Id.ToString())
        );

        // Starts hidden so an empty results area is not shown. RunTestDirectoryAsync makes it
        // visible after a test has run, whatever the outcome.
        var divSearchResults = new SimpleHtml.Div { Visible = false, ID = "ctlSearchResultsContainer" };
        var txtLoginUserName = new AhTextInput();
        // The password is read through PasswordValue, not Value, when the login test runs.
        var txtLoginPassword = new AhPasswordInput();
        var txtLoadUserName = new AhTextInput();
        // Optional. The membership check in the "loadUser" handler runs only when this field is
        // not empty.
        var txtLoadUserGroupName = new AhTextInput();
        var txtLoadGroupName = new AhTextInput();
        var txtSearchUserName = new AhTextInput();
        var txtSearchGroupName = new AhTextInput();

        // Each input panel shares its ShowIf key with one button Hideable inside
        // ActionButtonContainer, so only the fields and the button for the selected test type are
        // visible.
        this.MainContent.Add(
            new SlimFormField("User Directory:", ddlUserDirectories),
            new SlimFormField("Test Type:", ddlTestType),
            new Hideable(
                new SimpleHtml.Div(
                    new SlimFormField("User name:", txtLoginUserName),
                    new SlimFormField("Password:", txtLoginPassword)
                )
            ).Add(Hideable.ShowIf(ddlTestType, "login")),
            new Hideable(
                new SimpleHtml.Div(
                    new SlimFormField("User name:", txtLoadUserName),
                    new SlimFormField("Group name:", txtLoadUserGroupName)
                )
            ).Add(Hideable.ShowIf(ddlTestType, "loadUser")),
            new Hideable(
                new SimpleHtml.Div(
                    new SlimFormField("Group name:", txtLoadGroupName)
                )
            ).Add(Hideable.ShowIf(ddlTestType, "loadGroup")),
            new Hideable(
                new SimpleHtml.Div(
                    new SlimFormField("User name:", txtSearchUserName)
                )
            ).Add(Hideable.ShowIf(ddlTestType, "searchUser")),
            new Hideable(
                new SimpleHtml.Div(
                    new SlimFormField("Group name:", txtSearchGroupName)
                )
            ).Add(Hideable.ShowIf(ddlTestType, "searchGroup")),
            divSearchResults,
            new ActionButtonContainer(
                new Hideable(new PostBackButtonLink("Test Login", async () =>
                {
                    await RunTestDirectoryAsync(async (log, userDirectory, results) =>
                    {
                        // A null result is the only failure signal here, so an unknown user and a
                        // wrong password both produce the same "login failed" warning.
                        var user = await userDirectory.TryGetAndValidateUserAsync(txtLoginUserName.Value, txtLoginPassword.PasswordValue);
                        if (user is null)
                        {
                            results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("User ", new Element("code", txtLoginUserName.Value), " login failed.")));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Success(
                                new SimpleHtml.P("User ", new Element("code", txtLoginUserName.Value), " found: "),
                                new SimpleHtml.Ul(
                                    new SimpleHtml.Li("Name: ", user.Name ?? ""),
                                    new SimpleHtml.Li("EmailAddress: ", user.EmailAddress ?? ""),
                                    new SimpleHtml.Li("DisplayName: ", user.DisplayName ?? ""))
                                ));
                        }
                    });
                })).Add(Hideable.ShowIf(ddlTestType, "login")),
                new Hideable(new PostBackButtonLink("Load", async () =>
                {
                    await RunTestDirectoryAsync(async (log, userDirectory, results) =>
                    {
                        // Looks the user up by name only, with no password, so this confirms
                        // existence and not credentials.
                        var user = await userDirectory.TryGetUserAsync(txtLoadUserName.Value);
                        if (user is null)
                        {
                            results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("User ", new Element("code", txtLoadUserName.Value), " not found.")));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Success(
                                new SimpleHtml.P("User ", new Element("code", txtLoadUserName.Value), " found: "),
                                new SimpleHtml.Ul(
                                    new SimpleHtml.Li("Name: ", user.Name ?? ""),
                                    new SimpleHtml.Li("EmailAddress: ", user.EmailAddress ?? ""),
                                    new SimpleHtml.Li("DisplayName: ", user.DisplayName ?? ""))
                                ));

                            // Membership is asked of the user object just loaded, using the group
                            // name exactly as typed.
                            if (!string.IsNullOrEmpty(txtLoadUserGroupName.Value))
                            {
                                // True gives a success box and false gives a warning, so the
                                // result box always states which way the check went.
                                if (user.IsMemberOfGroup(txtLoadUserGroupName.Value))
                                {
                                    results.Controls.Add(InfoBox.Success(new SimpleHtml.P("Member of ", new Element("code", txtLoadUserGroupName.Value))));
                                }
                                else
                                {
                                    results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("Is not member of ", new Element("code", txtLoadUserGroupName.Value))));
                                }
                            }
                        }
                    });
                })).Add(Hideable.ShowIf(ddlTestType, "loadUser")),
                new Hideable(new PostBackButtonLink("Load", async () =>
                {
                    await RunTestDirectoryAsync(async (log, userDirectory, results) =>
                    {
                        // Group details and group members are fetched in two separate calls, both
                        // using the typed name.
                        var group = await userDirectory.TryGetGroupAsync(txtLoadGroupName.Value);
                        if (group is null)
                        {
                            results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("Group ", new Element("code", txtLoadGroupName.Value), " not found.")));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Success(
                                new SimpleHtml.P("Group ", new Element("code", txtLoadGroupName.Value), " found: "),
                                new SimpleHtml.Ul(
                                    new SimpleHtml.Li("Name: ", group.Name ?? ""),
                                    new SimpleHtml.Li("DisplayName: ", group.DisplayName ?? "")
                                )));

                            // Members are requested only after TryGetGroupAsync found the group,
                            // so an unknown group never reaches this call.
                            var users = await userDirectory.GetGroupMembersAsync(txtLoadGroupName.Value).ToListAsync();
                            // With the null-conditional, a null list compares as null > 0, which
                            // is false, so a null list and an empty list both fall to the warning.
                            if (users?.Count() > 0)
                            {
                                results.Controls.Add(InfoBox.Success(
                                    new SimpleHtml.P("Found ", new Element("code", users.Count()), " users: "),
                                    new SimpleHtml.Ul(from u in users select new SimpleHtml.Li(u.DisplayName + " (" + u.Name + ")"))
                                ));
                            }
                            else
                            {
                                results.Controls.Add(InfoBox.Warning("No users found in this group"));
                            }
                        }
                    });
                })).Add(Hideable.ShowIf(ddlTestType, "loadGroup")),
                new Hideable(new PostBackButtonLink("Search", async () =>
                {
                    await RunTestDirectoryAsync(async (log, userDirectory, results) =>
                    {
                        // The search term is passed exactly as typed, including an empty string,
                        // and the directory decides what that matches.
                        var users = await userDirectory.FindUsersAsync(txtSearchUserName.Value).ToListAsync();
                        // A count can't be negative, so this branch is taken only when the list is
                        // empty.
                        if (users.Count() <= 0)
                        {
                            results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("No users found when searching ", new Element("code", txtSearchUserName.Value), ".")));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Success(
                                new SimpleHtml.P("Found ", new Element("code", users.Count()), " users: "),
                                new SimpleHtml.Ul(from u in users select new SimpleHtml.Li(u.DisplayName + " (" + u.Name + ")"))
                            ));
                        }
                    });
                })).Add(Hideable.ShowIf(ddlTestType, "searchUser")),
                new Hideable(new PostBackButtonLink("Search", async () =>
                {
                    await RunTestDirectoryAsync(async (log, userDirectory, results) =>
                    {
                        // Same flow as the user search, but with groups. Each hit is listed as
                        // "DisplayName (Name)".
                        var groups = await userDirectory.FindGroupsAsync(txtSearchGroupName.Value).ToListAsync();
                        if (groups.Count() <= 0)
                        {
                            results.Controls.Add(InfoBox.Warning(new SimpleHtml.P("No groups found when searching ", new Element("code", txtSearchGroupName.Value), ".")));
                        }
                        else
                        {
                            results.Controls.Add(InfoBox.Success(
                                new SimpleHtml.P("Found ", new Element("code", groups.Count()), " groups: "),
                                new SimpleHtml.Ul(from u in groups select new SimpleHtml.Li(u.DisplayName + " (" + u.Name + ")"))
                            ));
                        }
                    });
                })).Add(Hideable.ShowIf(ddlTestType, "searchGroup")),
                new CloseModalButtonLink()
            )
        );

        // Every button goes through this shared wrapper. It creates a fresh log, builds the
        // directory and runs the test body against divSearchResults. The log rendering and the
        // visibility change sit after the try/catch, so they happen both on success and on error.
        async Task RunTestDirectoryAsync(Func<StringBuilder, UserDirectory, SimpleHtml.Div, Task> method)
        {
            // Filled only by the MessageLogged handlers that
            // CreateUserDirectoryOrAllUserDirectories attaches, one "[Level] Message" line per
            // event.
            var log = new StringBuilder();
            try
            {
                // Kept inside the try, so a failure while creating the directory is also shown as
                // an error box instead of escaping the postback handler.
                var userDirectory = CreateUserDirectoryOrAllUserDirectories(log);
                await method(log, userDirectory, divSearchResults);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. Results the lambda added before the throw
                // stay in the div above the error.
                divSearchResults.Controls.Add(
                    InfoBox.Error(new SimpleHtml.P("Error: " + ex.Message))
                );
            }

            // The textarea is added only when at least one message was logged, so quiet runs show
            // just the result boxes.
            if (log.Length > 0)
            {
                divSearchResults.Controls.Add(
                    new Element("textarea", log.ToString()) { Style = "width:96%; min-height:50px; max-height: 200px;" }
                );
            }

            divSearchResults.Visible = true;
        }

        UserDirectory CreateUserDirectoryOrAllUserDirectories(StringBuilder log)
        {
            // Runs before any directory is chosen or queried, so whatever WebSecurity caches is
            // reset for each test run.
            WebSecurity.ClearCache();
            // A value that does not parse yields null and then 0. For example, "7" gives 7 and
            // goes to Factory.CreateUserDirectory(7), while "0" gives the combined shim.
            int userDirectoryId = AH.ParseInt(ddlUserDirectories.SelectedValue) ?? 0;
            if (userDirectoryId == 0)
            {
                // The shim logs nothing of its own. Hooking every active directory lets messages
                // raised while the shim forwards through WebSecurity still reach this run's log.
                foreach (var activeDirectory in WebSecurity.ActiveUserDirectories)
                    activeDirectory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                return new MultiUserDirectoriesShim();
            }

            // A single directory is created from its Id, and only its own messages are captured.
            var directory = Factory.CreateUserDirectory(userDirectoryId);
            directory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");
            return directory;
        }
    }

    /// <summary>
    /// Lets the test lambdas, which expect a UserDirectory, run unchanged when "All Active
    /// Directories" is chosen. Each override forwards to a WebSecurity method and wraps its
    /// synchronous result in a completed Task, ValueTask or async sequence.
    /// </summary>
    [Undisclosed]
    private sealed class MultiUserDirectoriesShim : UserDirectory
    {
        /// <summary>
        /// Joins the descriptions of the active directories with ", ". For descriptions "A" and "B"
        /// the result is "A, B", and a null description adds an empty entry.
        /// </summary>
        public override RichDescription GetDescription() => new(
            new UnprocessedText(string.Join(", ", from ud in WebSecurity.ActiveUserDirectories select ud.GetDescription()?.ToString() ?? string.Empty))
        );

        /// <summary>
        /// Users come first and groups follow. The Cast gives both sequences the common
        /// IUserDirectoryPrincipal element type so Concat can join them.
        /// </summary>
        public override IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string? searchTerm, CancellationToken cancellationToken)
            => WebSecurity.FindUsers(searchTerm).Cast<IUserDirectoryPrincipal>().Concat(WebSecurity.FindGroups(searchTerm)).ToAsyncEnumerable();

        public override IAsyncEnumerable<IUserDirectoryGroup> FindGroupsAsync(string? searchTerm, CancellationToken cancellationToken)
            => WebSecurity.FindGroups(searchTerm).ToAsyncEnumerable();

        public override IAsyncEnumerable<IUserDirectoryUser> FindUsersAsync(string? searchTerm, CancellationToken cancellationToken)
            => WebSecurity.FindUsers(searchTerm).ToAsyncEnumerable();

        public override IAsyncEnumerable<IUserDirectoryUser> GetGroupMembersAsync(string groupName, CancellationToken cancellationToken)
            => WebSecurity.GetGroupMembers(groupName).ToAsyncEnumerable();

        /// <summary>
        /// The overload taking a password is the one used for the login test. Its result, or null,
        /// is returned as an already completed task.
        /// </summary>
        public override Task<IUserDirectoryUser?> TryGetAndValidateUserAsync(string userName, string password, CancellationToken cancellationToken)
            => Task.FromResult(WebSecurity.GetUser(userName, password));

        public override ValueTask<IUserDirectoryUser?> TryParseLogonUserAsync(string logonUser, CancellationToken cancellationToken)
            => ValueTask.FromResult(WebSecurity.TryParseLogonUser(logonUser));

        /// <summary>
        /// Without a password this is a plain lookup by name, matching what the single-directory
        /// load test calls.
        /// </summary>
        public override Task<IUserDirectoryUser?> TryGetUserAsync(string userName, CancellationToken cancellationToken)
            => Task.FromResult(WebSecurity.GetUser(userName));

        public override Task<IUserDirectoryGroup?> TryGetGroupAsync(string groupName, CancellationToken cancellationToken)
            => Task.FromResult(WebSecurity.GetGroup(groupName));
    }
}
