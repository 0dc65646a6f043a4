/*
 * Signs the current user out and sends them to the home page; it has no content of its own and
 * performs no privilege check.
 */
using Privobex.Licensing;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Otter.WebApplication.Pages
{
    [LicenseNotRequired]
    [CanonicalUrl("/log-out")]
    internal sealed class LogOutPage : OtterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LogOutPage>();

        public void ValidatePrivileges()
        {
        }

        protected override void CreateChildControls()
        {
            // The sign-out runs before the redirect, so the home page is requested without the
            // auth cookie.
            AhAuthentication.SignOut();
            this.Context.Response.Redirect(HomePage.BuildUrl());
        }
    }
}
