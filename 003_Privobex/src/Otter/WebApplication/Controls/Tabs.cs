/*
 * Two layout pieces: a span that groups inline buttons, optionally in a small style, and the
 * site's top navigation bar. The bar is built entirely in its constructor. It holds a logo link to
 * the home page, a settings button to the administration overview, and one navigation link for
 * each category.
 */
using System;
using System.Collections;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    public class InlineButtonContainer : Span
    {
        public InlineButtonContainer()
        {
        }

        public InlineButtonContainer(params object[] content)
            : base(content)
        {
        }
        public InlineButtonContainer(object content)
            : base(content)
        {
        }

        public bool Small { get; set; }

        protected override void AddAttributesToRender(System.Web.UI.HtmlTextWriter writer)
        {
            this.AddClass("inline-button-container", true);
            if (this.Small) AddClass("small");
            base.AddAttributesToRender(writer);
        }
    }
}

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class TopNavigationBar : Div
    {
        public TopNavigationBar()
        {
            this.Class = "content";
            this.IsIdRequired = false;

            this.Controls.Add(
                new A(new Img { Class = "logo", Src = "/resources/images/layout/otter-logo.svg" }) { Href = Privobex.Otter.WebApplication.Pages.HomePage.BuildUrl() },
                new Div(new A { Href = Privobex.Otter.WebApplication.Pages.Administration.AdministrationOverviewPage.BuildUrl(), Class = "button solid grey icon settings" }) { Class = "user-controls" },
                new Ul(new ElementAttribute("class", "navigation"),
                    CreateNavItem("Servers"),
                    CreateNavItem("Roles"),
                    CreateNavItem("Environments"),
                    CreateNavItem("Plans"),
                    CreateNavItem("Jobs"),
                    CreateNavItem("Assets")
                )
            );
        }

        private Li CreateNavItem(string category)
        {
            // The link path is the lowercased category, so Jobs becomes /jobs. The item is marked
            // current-page when the request path starts with that path, so /jobs/123 also
            // highlights the Jobs link.
            var href = "/" + category.ToLower();
            return new Li(
                new A(category) { Href = href, Class = this.Context.Request.Url.AbsolutePath.StartsWith(href) ? "current-page" : "" }
            );
        }
        private bool IsAdminLinkVisible()
        {
            return true;
        }
    }
}
