using Privobex.Otter.WebApplication.Security;
using static Privobex.Otter.Web.WUtil;
using Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using System.Net;

namespace Privobex.Otter.WebApplication.Pages
{
    /// <summary>
    /// The page that handles the display of an error while trying to generate another page. The error can be passed in directly,
    /// or looked up from WebErrorCache for cross-request errors.
    /// </summary>
    [Privobex.Web.PageFree.CanonicalUrl("/error")]
    [Privobex.Licensing.LicenseNotRequired]
    internal sealed class ErrorPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, so the page then depends on
        /// CachedErrorKey being supplied.
        /// </summary>
        private readonly WebError error;

        /// <summary>
        /// The key is carried in the query string and read back into CachedErrorKey, letting the
        /// error survive a redirect to another request.
        /// </summary>
        public static string BuildUrl(string cachedErrorKey)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ErrorPage>(Arg("CachedErrorKey", cachedErrorKey));
        }

        /// <summary>
        /// Creates a new instance of the ErrorPage.  Should be used for in-request error pages.
        /// </summary>
        public ErrorPage()
        {
        }
        /// <summary>
        /// Creates a new instance of the ErrorPage with a <see cref="WebError"/> instance.  Should be used for trans-request error page directs.
        /// </summary>
        /// <param name="error">The error information.</param>
        public ErrorPage(WebError error)
        {
            this.error = error;
        }

        [Privobex.Web.HttpArgs.QueryStringArgument(IsOptional = true)]
        public string? CachedErrorKey { get; set; }

        protected override void CreateChildControls()
        {
            // Both response code and rendered content come from this one lookup, so they always
            // describe the same error.
            var error = this.GetErrorInfo();
            if (error == null)
            {
                base.Context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                Title = "Unexpected Error";
                this.MainContent.Add(
                    new Banner("Unexpected Error"),
                    new ContentContainer(new Div(new H2($"({(int)HttpStatusCode.InternalServerError}) Unexpected Error")))
                );
                return;
            }

            // The response carries the error's own status code rather than 200, so clients see the
            // failure even though a page renders.
            base.Context.Response.StatusCode = (int)error.StatusCode;
            Title = error.Title;

            // Each image block shows only for its status, so for codes other than 404 and 403 no
            // image appears.
            this.MainContent.Add(
                new Banner("Unexpected Error"),
                new ContentContainer(
                    new Div(
                    [
                        new H2($"({(int)error.StatusCode}) {error.Title}"),
                        new Div(error.Exception?.Message ?? "-"),
                        new Div(
                            new Div(
                                new Img("/resources/images/otters/tracks.jpg"),
                                new P("Image © Copyright ", new A("http://photos.example/profile/1001", "Alex Sample") { Target = "_blank" }, " and licensed for reuse under the Creative Commons License: CC BY-SA 2.0")
                            ) { Visible = error.StatusCode == HttpStatusCode.NotFound},
                            new Div(
                                new Img("/resources/images/otters/sad.jpg"),
                                new P("Image © Copyright ", new A("http://photos.example/profile/1002", "Sam Example") { Target = "_blank" }, " and licensed for reuse under the Creative Commons License: CC BY-SA 2.0")
                            ) { Visible = error.StatusCode == HttpStatusCode.Forbidden}
                        ) { Class = "image-container" },
                        new Div(
                            new P("For more information, visit the ", new A(DiagnosticCenterPage.BuildUrl(), "Error Log Page"), ".")
                        )
                    ]) { Class = "error-message-container" }
                )
            );
        }
        /// <summary>
        /// A cached key wins over an error passed to the constructor; with neither present the
        /// result is null and the caller renders a generic error.
        /// </summary>
        private WebError GetErrorInfo()
        {
            if (this.CachedErrorKey != null)
                return WebErrorCache.Get(this.CachedErrorKey);

            return this.error;
        }
        /// <summary>
        /// Left empty so that users without any rights can still see why their request failed.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // anyone can see this page...
        }

        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/errorpage.cs.css"));
        }
    }
}
