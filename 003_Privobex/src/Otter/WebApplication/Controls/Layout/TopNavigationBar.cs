/*
 * Builds the top bar of the page layout: a logo linking home, an admin dropdown, a user dropdown,
 * and a list of links to the main sections. The constructor works out authentication and admin
 * flags once and uses them to set each item's Visible flag, so every item is built but some stay
 * hidden. The admin badge state comes from a notifications query, which runs once for the admin
 * dropdown and once for its Notifications item.
 */
using Privobex.Otter.Data;
using Privobex.Otter.Web.Security;
using static Privobex.Otter.Web.WUtil;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Otter.WebApplication.Pages.Environments;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Notifications;
using Privobex.Otter.WebApplication.Pages.Reference;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Pages.Users;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.UserSettingsNavigation;

namespace Privobex.Otter.WebApplication.Controls.Layout;

internal sealed class TopNavigationBar : Div
{
    public TopNavigationBar(AhHttpContext context)
    {
        this.Class = "content";
        this.IsIdRequired = false;
        // Both checks must pass. If the context, user or identity is null, the nullable comparison
        // yields false instead of throwing, so the user is treated as not authenticated.
        bool isAuth = !WebSecurity.IsUserAnonymous && context?.User?.Identity?.IsAuthenticated == true;
        // This one flag hides or shows the whole admin dropdown along with each of its three
        // items.
        bool isAdmin = WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter);

        // When there is no badge, an empty class name is added instead of alert-tab. Log In shows
        // only to users who are not authenticated and not on integrated authentication. Change
        // Password and Log Off are hidden under integrated authentication. Documentation has no
        // Visible setting, so it always shows.
        this.Controls.Add(
            new A(new Img { Class = "logo", Src = LogoUrl }) { Href = HomeUrl },
        new UserNavigationControls(
            new NavigationDropdown(
                NavigationDropdownType.Admin,
                new Li(new A(AdminUrl, "Administration")) { Visible = isAdmin },
                new Li(new A(NotificationsOverviewPage.BuildUrl(), "Notifications") { Classes = { ShowAdminBadge() ? "alert-tab" : string.Empty } }) { Visible = isAdmin },
                new Li(new A(AllSettingsPage.BuildUrl(), "All Settings")) { Visible = isAdmin }
            )
            { Classes = { ShowAdminBadge() ? "alert-tab" : string.Empty }, Visible = isAdmin },
            new NavigationDropdown(
                NavigationDropdownType.User,
                new Li(new A(LogInPage.BuildUrl(true), "Log In")) { Visible = !Web.WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && !isAuth },
                new Li(new A("Login as a Different User") { Href = LogInPage.BuildUrl(true) }) { Visible = Web.WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && Web.WUtil.Authentication.IsMultipleLoginMethodsEnabled && isAuth },
                new Li(new ModalHyperLink(ChangePasswordPage.BuildUrl(), "Change Password")) { Visible = !Web.WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && isAuth && WebSecurity.BuiltInActive },
                new Li(new ModalHyperLink(UserPreferencesPage.BuildUrl(), "Preferences")) { Visible = isAuth },
                new Li(new A(LogOutPage.BuildUrl(), "Log Off") { Class = "logoff" }) { Visible = !Web.WUtil.Authentication.IsAuthenticatedUsingIntegratedAuthentication && isAuth },
                new Li(new A(ReferenceOverviewPage.BuildUrl(), "Documentation") { Target = "_blank" })
            )
        ),
           new Ul(
               new Li(new A(ListJobTemplatesPage.BuildUrl(), "Jobs")),
               new Li(new A(ListScriptsPage.BuildUrl(), "Scripts")),
               new Li(new A(ListServerRolesPage.BuildUrl(), "Roles")),
               new Li(new A(ListEnvironmentsPage.BuildUrl(), "Environments")),
               new Li(new A(ListServersPage.BuildUrl(), "Servers"))
           )
           {
               Class = "navigation"
           }
        );
    }

    private string LogoUrl => "/resources/images/layout/otter-logo.svg";
    private string AdminUrl => AdministrationOverviewPage.BuildUrl();
    private string HomeUrl => HomePage.BuildUrl();

    /// <summary>
    /// The &amp;&amp; short-circuits, so users without the admin task never reach the database.
    /// Otherwise any non-zero count from the notifications call with arguments 1 and false turns
    /// the badge on.
    /// </summary>
    private bool ShowAdminBadge() =>
        WebUserContext.CanPerformTask(OtterSecuredTask.Admin_ConfigureOtter) &&
        DB.Notifications_GetNotifications(1, false).Count > 0;
}
