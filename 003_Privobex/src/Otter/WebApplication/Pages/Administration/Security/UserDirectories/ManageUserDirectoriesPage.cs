/*
 * An administration page lists every user directory except the built-in one. Each directory gets a
 * row with a status-styled name, a description and delete, enable/disable and edit actions. The
 * page also shows security warnings, a free-edition notice, a built-in sign-on toggle and a table
 * of login options. Reading directory descriptions, looking up the current domain, toggling a
 * directory and deleting one are handled separately: the last three run as Ajax methods. The
 * toggle and delete methods read and write inside one database transaction and then call
 * WebSecurity.ClearCache.
 */
using Privobex.Otter.WebApplication.Controls;
using System.DirectoryServices.ActiveDirectory;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Licensing;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Pages.Administration.Security.External;
using A = Privobex.Web.Controls.SimpleHtml.A;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories
{
    /// <summary>
    /// Viewing the page requires the same Admin_ConfigureOtter task that the anonymous-user check
    /// further down tests for.
    /// </summary>
    [PageTitle(PageTitle)]
    [CanonicalUrl("/administration/security/manage-directories")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class ManageUserDirectoriesPage : SecurityPageBase
    {
        public const string PageTitle = "Domains / User Directories";

        /// <summary>
        /// Also used by the Enable Built-in User Sign-on postback to redirect back to this page.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageUserDirectoriesPage>();

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(
                new StylesheetResource("~/pages/administration/security/userdirectories/manageuserdirectoriespage.cs.css")
            );
        }
        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            // The built-in directory is left out here because the Built-in User Sign-on panel
            // below manages it.
            var dirs = DB.UserDirectories_GetDirectories()
                .Where(d => d.UserDirectory_Id != WebSecurity.BuiltInDirectoryId)
                .ToList();

            // This table instance is built first so it can be passed to the two ToModalLink(table)
            // calls further down, as well as being placed in the last container.
            var table = new AhTable() { ID = "tblUserDirectories" };

            foreach (var dbDirectory in dirs)
            {
                Privobex.Extensibility.UserDirectories.UserDirectory? directory;
                // Typed as object because it ends up as a string, LiteralHtml,
                // AjaxDelegateRenderer or InfoBlock, and is passed directly as row content.
                object description;

                try
                {
                    // Creation or description can throw for a misconfigured directory; the catch
                    // below turns that into an error cell so the remaining rows still render.
                    directory = Factory.CreateUserDirectory(dbDirectory);

                    // The type is matched by its full name and its properties are read through
                    // reflection, so this page compiles without referencing that extension type.
                    if (directory.GetType().FullName == "Privobex.Extensions.UserDirectories.ADUserDirectory")
                    {
                        // The null-forgiving operator only silences the compiler: if the property
                        // is absent, GetValue is called on null and throws, which the catch below
                        // reports.
                        var searchMode = directory.GetType().GetProperty("SearchMode")!
                            .GetValue(directory)?.ToString();

                        if (searchMode.NullIf("CurrentDomain") == null)
                        {
                            // Resolving the current domain is deferred to WriteCurrentDomainName
                            // in a separate Ajax request; the loading text is shown in the span
                            // until that reply arrives.
                            description = new AjaxDelegateRenderer(WriteCurrentDomainName)
                            {
                                ElementName = "span",
                                LoadingContent = new LiteralHtml("Search this machine's current domain (loading...)")
                            };
                        }
                        else if (searchMode == "SpecificDomains")
                        {
                            // For example, a value of {"east", "west"} gives "Search domains:
                            // east, west"; a null value makes string.Join throw, which lands in
                            // the catch.
                            var domains = (string[])(directory.GetType().GetProperty("DomainsToSearch").GetValue(directory)!);
                            description = "Search domains: " + string.Join(", ", domains);
                        }
                        else
                        {
                            // Any search mode other than the two checked above is described this
                            // way.
                            description = "All trusted domains";
                        }
                    }
                    else
                    {
                        // Other directory types supply their own description, which is converted
                        // to HTML here.
                        description = new LiteralHtml(directory.GetDescription().ToHtml());
                    }
                }
                catch (Exception ex)
                {
                    // The row is still added below, so a directory that fails to load keeps its
                    // name and actions and can still be edited or deleted.
                    directory = null;
                    description = InfoBlock.Error("Error loading directory: ", ex.Message);
                }

                // Cells: name block (green when enabled, italic warning when disabled, with the
                // state in its tooltip), description, then delete, enable/disable and edit links.
                // Delete, toggle and edit reload the page when done.
                table.AddRow(
                    new AhTableRow(
                        new InfoBlock(dbDirectory.UserDirectory_Name)
                        {
                            BlockType = dbDirectory.Enabled_Indicator ? InfoBlockType.Success : InfoBlockType.Warning,
                            Solid = false,
                            Title = dbDirectory.Enabled_Indicator ? "Enabled" : "Disabled, and will not be used to login",
                            Style = dbDirectory.Enabled_Indicator ? "" : "font-style:italic",
                        },
                        description,
                        new AhTableCell(
                            new SimplePageControl(
                                new ActionHyperLink(
                                    ActionHandlerDirective.Create(DeleteDirectory, dbDirectory.UserDirectory_Id),
                                    "delete"
                                ) { ConfirmationMessage = "Are you sure you want to delete this directory? It cannot be undone.", RefreshOnClose = true },
                                " | "
                            )
                            {
                                // Delete is offered only for disabled directories. DeleteDirectory
                                // separately refuses to delete when no other enabled directory
                                // would remain.
                                Visible = !dbDirectory.Enabled_Indicator
                            },

                            new ActionHyperLink(
                                ActionHandlerDirective.Create(SetUserDirectoryEnabled, dbDirectory.UserDirectory_Id, !(bool)dbDirectory.Enabled_Indicator),
                                dbDirectory.Enabled_Indicator ? "disable" : "enable"
                            ) { RefreshOnClose = true },

                            " | ",
                            new A(CreateOrEditUserDirectoryPage.BuildUrl(dbDirectory.UserDirectory_Id), "edit").ToModalLink(reload: true)
                        )
                    )
                );
            }

            // The default-admin warning needs both conditions: default credentials still enabled
            // and built-in sign-on active.
            bool areWarningsPresent = WebSecurity.DefaultAdminCredentialsEnabled && WebSecurity.BuiltInActive;

            var anonUser = UserDirectory.AnonymousUser;
            var taskChecker = new TaskChecker();
            // Checks whether an unauthenticated visitor could perform the same task this page
            // requires.
            bool isAnonUserAllowed = taskChecker.CanPerformTask(anonUser, OtterSecuredTask.Admin_ConfigureOtter);

            // Order: insecure-instance warning, free-edition notice (shown when the license is
            // Free and some enabled directory is not the built-in one), then the sign-on and
            // login-options panels side by side, then the directory table.
            mainContent.Add(new ContentContainer(
                new InfoBox(InfoBoxType.Warning,
                    new H2("This Otter instance is not secure."),
                    new Ul(
                        new Li(
                            new B("The default, built-in administration account (Admin/Admin) still exists. "),
                            "You can change this on the ",
                            new A(
                                BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"
                            ),
                            " page."
                        )
                        {
                            // Each list item has its own condition; the surrounding box is shown
                            // when either one holds.
                            Visible = areWarningsPresent
                        },
                        new Li(
                            new B("The Anonymous user has been granted Administer access. "),
                            "You can change this on the ",
                            new A(TasksPage.BuildUrl(), "tasks/permissions"),
                            " page."
                        )
                        {
                            // Appears whenever the anonymous user passes the Admin_ConfigureOtter
                            // check, whatever the built-in state.
                            Visible = isAnonUserAllowed
                        }
                    )
                ) { Visible = areWarningsPresent || isAnonUserAllowed },

                new InfoBox(InfoBoxType.Info,
                    new H2("Only the Built-in user directory will be used."),
                    new P("Only the Built-in user directory and the username/password login option are supported in the free edition of Otter. ",
                    "You can configure other user directories and login options, but they won't actually be used to authenticate users and log-in. ")
                ) { Visible = LicensingInformation.Current.LicenseKey?.LicenseType == OtterLicenseType.Free && WebSecurity.UserDirectories.Value.Any(d => d.DbValue.Enabled_Indicator == true && d.Instance is not BuiltInDirectory) },

                new TwoColumnContainer(
                    new TitledContainer("Built-in User Sign-on",
                        new InfoBox(InfoBoxType.Info,
                            new P(
                                new B("Built-in User Sign-on is " + (WebSecurity.BuiltInActive ? "Enabled" : "Disabled")),
                                ", which means users " + (WebSecurity.BuiltInActive ? "can" : "cannot") + " log-in with the username/passwords defined on the ",
                                new A(BuiltInUsersAndGroupsPage.BuildUrl(), "built-in users & groups"),
                                " page."
                            ),
                            new ActionButtonContainer(
                                new ButtonLink(DisableBuiltInUsersPage.BuildUrl(), "Disable Built-in User Sign-on")
                                {
                                    Visible = WebSecurity.BuiltInActive
                                }.ToModalLink(table),
                                new PostBackButtonLink("Enable Built-in User Sign-on", () =>
                                {
                                    // Enabling writes straight to the database, then clears
                                    // WebSecurity's cached state before redirecting, so the
                                    // reloaded page is rendered after the cache reset.
                                    DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
                                    WebSecurity.ClearCache();
                                    this.Context.Response.Redirect(BuildUrl());
                                })
                                {
                                    // Exactly one of the Disable and Enable buttons is visible,
                                    // chosen by WebSecurity.BuiltInActive.
                                    Visible = !WebSecurity.BuiltInActive
                                }
                            )
                            {
                                // On the free edition, or with an invalid license, neither button
                                // is shown and the panel only reports the current state.
                                Visible = !LicensingInformation.IsFreeEditionOrInvalid
                            }
                        )
                    ),
                    new TitledContainer("Login Options",
                        new AhTable(
                            new AhTableRow(
                                "Username/Password",
                                new AhTableCell(
                                    !OtterConfig.Web.UsernamePasswordAuthenticationEnabled ?
                                    new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Warning } :
                                    new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                ),
                                new A(ToggleUserNamePasswordAuthenticationPage.BuildUrl(), "change").ToModalLink(reload: true)
                            ),
                            new AhTableRow(
                                "Windows Integrated Authentication",
                                new AhTableCell(
                                    !OtterConfig.Web.IntegratedAuthenticationEnabled ?
                                    new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Warning } :
                                    new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                ),
                                    new A(ToggleIntegratedAuthenticationPage.BuildUrl(), "change").ToModalLink(reload: true)
                            ),
                            new AhTableRow(
                                "SAML",
                                new AhTableCell(
                                    !OtterConfig.Web.SAMLAuthenticationEnabled ?
                                    new InfoBlock("Disabled") { Solid = false, BlockType = InfoBlockType.Warning } :
                                    new InfoBlock("Enabled") { Solid = false, BlockType = InfoBlockType.Success }
                                ),
                                new AhTableCell(
                                    new A(
                                        SelectSamlProviderPage.BuildUrl(), "change"
                                    )
                                    {
                                        Visible = !OtterConfig.Web.SAMLAuthenticationEnabled

                                    }.ToModalLink(reload: true),
                                    new A(
                                        ConfigureSamlAuthenticationPage.BuildUrl(false), "change"
                                    )
                                    {
                                        Visible = OtterConfig.Web.SAMLAuthenticationEnabled
                                    }.ToModalLink(reload: true)
                                )
                            )
                        )
                        {
                            // The other two tables on the page carry IDs as well; this one is
                            // tblSso.
                            ID = "tblSso"
                        }
                    )
                ),

                new TitledContainer(
                    new TitledContainerHeading("User Directories / Domains",
                        new A(SelectNewUserDirectoryTypePage.BuildUrl(), "add new directory / domain").ToModalLink(table)
                    ),
                    table
                )
            ));
        }

        /// <summary>
        /// Adds two links at the top right: a modal for testing directories and a plain link to the
        /// credentials list.
        /// </summary>
        protected override MultiButtonLink GetTopRightMultiButtonLink() => new(
            new A(
                TestUserDirectoriesPage.BuildUrl(),
                "Test User Directories"
            ).ToModalLink(),

            new A(
                Pages.Credentials.ListSecureCredentialsPage.BuildUrl(),
                "Domain Credentials"
            )
        );

        [AjaxMethod]
        private static void WriteCurrentDomainName(AhHttpContext c)
        {
            try
            {
                string domainName = (Domain.GetCurrentDomain()).Name;
                c.Response.Write("Search this machine's current domain (" + domainName + ")");
            }
            catch (Exception ex)
            {
                c.Response.Write(
                    new InfoBlock("Search this machine's current domain (unknown)")
                    {
                        Title = "Error finding domain name: " + ex.Message,
                        Solid = false,
                        BlockType = InfoBlockType.Error
                    }.ToString()
                );
            }
        }

        [AjaxMethod]
        private static void SetUserDirectoryEnabled(int userDirectoryId, bool enable)
        {
            var context = new Context();
            // Opening the transaction before the query matters: the deferred Where chain is only
            // evaluated by Any() below, so the check and the write run in the same transaction.
            context.BeginTransaction();
            var remainingDirectories = context.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != userDirectoryId)
                .Where(dir => dir.Enabled_Indicator == true);

            if (enable || remainingDirectories.Any())
                context.UserDirectories_SetEnabled(userDirectoryId, enable);
            // The commit and cache clear run even when the guard skipped the write; the client
            // only refreshes, so a refused disable shows up as an unchanged row.
            context.CommitTransaction();
            WebSecurity.ClearCache();
        }

        [AjaxMethod]
        private static void DeleteDirectory(int id)
        {
            // The built-in directory can never be deleted. This early return also skips the
            // transaction and the cache clear.
            if (id == WebSecurity.BuiltInDirectoryId)
                return;

            var context = new Context();
            context.BeginTransaction();
            var remainingDirectories = context.UserDirectories_GetDirectories()
                .Where(dir => dir.UserDirectory_Id != id)
                .Where(dir => dir.Enabled_Indicator == true);

            // The remaining set includes the built-in directory when it is enabled, so with
            // built-in sign-on on, any other directory may be deleted.
            if (remainingDirectories.Any())
                context.UserDirectories_DeleteDirectory(id);
            context.CommitTransaction();
            // Clears WebSecurity's cached state after the commit, whether or not a row was
            // deleted.
            WebSecurity.ClearCache();
        }
    }
}
