/*
 * Renders the reference landing page. It shows a banner and the reference tabs with Overview
 * selected. One section links to the generated operation and function listings and shows the
 * running assembly's version. Another section shows image tiles, built by DocLink, that link to
 * external online documentation. A page-specific stylesheet is registered when side-by-side
 * resources are added.
 */
using Privobex.Web.HttpArgs;
using Privobex.Web;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Reference
{
    [CanonicalUrl("/reference")]
    [PageTitle("Reference Overview")]
    internal sealed class ReferenceOverviewPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Left empty so that any user may open this page, since no privilege is checked.
        /// </summary>
        public void ValidatePrivileges()
        {
            // everyone
        }

        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReferenceOverviewPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer(
                    new ReferenceTabs(ReferenceTabs.SelectedTab.Overview),
                    new TitledContainer("Built-in Documentation",
                        new SimpleHtml.P("The links on the tabs above are automatically generated from components based on your current version (v", typeof(ReferenceOverviewPage).Assembly.GetName().Version.ToString(3), ") of Otter and the extensions you have installed."),
                        new SimpleHtml.Ul(
                            new SimpleHtml.Li(new SimpleHtml.A(OperationsListingPage.BuildUrl(), "Operations"), " are used in plans to perform all sorts of tasks"),
                            new SimpleHtml.Li(new SimpleHtml.A(FunctionsListingPage.BuildUrl(), "Functions"), " are also used in plans to control and provide information about the execution context")
                        )
                    ),
                    new TitledContainer("Online Documentation",
                        new SimpleHtml.P("We also have some fairly extensive documentation available online that covers the concepts at a more broad level."),
                        new SimpleHtml.Div(
                            DocLink("/support/documentation/otter/core-concepts/servers", "Servers", "server-doc-icon.png"),
                            DocLink("/support/documentation/otter/core-concepts/plans", "Plans", "plans-doc-icon.png"),
                            DocLink("/support/documentation/otter/core-concepts/jobs", "Jobs", "jobs-doc-icon.png"),
                            DocLink("/support/documentation/otter/core-concepts/assets", "Assets", "assets-doc-icon.png")
                        ) 
                        { Class = "image-container" },
                        new SimpleHtml.P("See the rest at ", new SimpleHtml.A("http://docs.example/support/documentation/otter?utm_source=otter&utm_medium=referenceoverview&utm_campaign=otter14", "docs.example/support/documentation/otter") { Target = "_blank" }, ".")
                    )
                )
             );
        }

        /// <summary>
        /// Each tile is an anchor that wraps an image from the layout images folder and a caption
        /// span, and it opens in a new tab. relativeDocUrl is appended to a fixed documentation
        /// host, and a fixed tracking query string follows it.
        /// </summary>
        private static SimpleHtml.Div DocLink(string relativeDocUrl, string title, string relativeImgUrl)
        {
            return new SimpleHtml.Div(
                    new SimpleHtml.A(new SimpleHtml.Img("/resources/images/layout/" + relativeImgUrl), new SimpleHtml.Span(title))
                    {
                        Href = "http://docs.example" + relativeDocUrl + "?utm_source=otter&utm_medium=referenceoverview&utm_campaign=otter14",
                        Target = "_blank"
                    }
                );
        }

        protected override void AddSideBySideResources()
        {
            // The page's own stylesheet is registered before the base class adds its resources.
            this.IncludeClientResource(new StylesheetResource("/pages/reference/referenceoverviewpage.cs.css"));

            base.AddSideBySideResources();
        }
    }
}
