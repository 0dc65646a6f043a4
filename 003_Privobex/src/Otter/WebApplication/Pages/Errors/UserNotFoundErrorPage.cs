/*
 * Shows an error page for a user name that could not be loaded, and offers two ways out. A
 * postback button replaces the forms authentication cookie with an empty one, signs out and
 * redirects to the site root. A link points at an AJAX method that restarts the process. BuildUrl
 * builds the page's URL with the name in the optional UserName query argument, which the page only
 * echoes back in its message.
 */
using System;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.Otter.WebApplication.Pages.Errors;

[Privobex.Web.PageFree.CanonicalUrl("/errors/user-not-found")]
[Privobex.Licensing.LicenseNotRequired]
internal sealed class UserNotFoundErrorPage : OtterSimplePage, Otter.WebApplication.Security.IPrivilegesValidator
{
    public static string BuildUrl(string userName)
        => HttpArgumentProvider.BuildUrl<UserNotFoundErrorPage>(Privobex.Web.PageFree.SimplePageBase.Arg("UserName", userName));

    [QueryStringArgument(IsOptional = true)]
    public string UserName { get; set; }

    protected override void CreateChildControls()
    {
        // The lambda runs on postback in three steps: it sets the cookie with the forms cookie
        // name to a null value so the browser's copy is replaced, then signs out, then sends the
        // browser to "/".
        var resetLink = new PostBackButtonLink("Clear Authentication Cookies", () =>
        {
            this.Context.Response.Cookies.Add(new AhHttpCookie(Privobex.Web.Security.AhAuthentication.FormsCookieName, null));
            Privobex.Web.Security.AhAuthentication.SignOut();

            this.Context.Response.Redirect("/");
        });

        // UserName is optional, so when it is absent the message shows an empty pair of quotes.
        this.MainContent.Add(new Banner("User Not Found"),
            new ContentContainer(
                InfoBox.Error(
                    new P("There was an error attempting to load the user '" + this.UserName + "'. " + 
                          "This can be caused by an invalid user name or if cookies are not cleared after switching directory providers."),
                    new ActionButtonContainer(resetLink)
                ),
                new P("If the user exists and clearing cookies does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator " +
                      $"can re-enable the built-in directory and Admin account by logging into the {PrivobexLib.ApplicationName} server (i.e. {Environment.MachineName}) " +
                      "and executing the following command:"),
                new Element("code", "(" + PrivobexLib.ApplicationName.ToLower() + "-installation-directory)\\Service> .\\otter.exe resetadminpassword")
                {
                    Class = "console"
                },
                new P("Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted " +
                      "which can be done by clicking here: ", new A(Ajax.GetUrl((Action<AhHttpContext>)RestartWeb), "Restart Web Application")),
                new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
        ));
    }

    /// <summary>
    /// Invoked through the URL that Ajax.GetUrl builds for the restart link; the cast at that call
    /// selects this method as an Action&lt;AhHttpContext&gt;.
    /// </summary>
    [AjaxMethod]
    private static void RestartWeb(AhHttpContext c)
    {
        RestartMan.RestartProcess();
        c.Response.Redirect("/");
        System.Threading.Thread.Sleep(1000);
    }

    void Otter.WebApplication.Security.IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
