/*
 * Builds an administration page banner whose first section holds a breadcrumb back to the
 * administration overview and the given title as an H1. Any extra sections are appended after it.
 * Both rendering paths write only the child controls, so the element's own tag never reaches the
 * output.
 */
using System.Web.UI;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class SimpleAdministrationBanner : Element
    {
        public SimpleAdministrationBanner(string bannerTitle, params BannerSection[] sections)
            : base("uninclused")
        {
            var banner = new Privobex.Web.Controls.Layout.Banner(
                new BannerSection(
                    new Breadcrumb
                    {
                        {"Administration", AdministrationOverviewPage.BuildUrl()}
                    },
                    new H1(bannerTitle)
                )
            );

            // A caller can pass null explicitly for the params array, and that is treated as no
            // extra sections.
            if (sections != null)
                banner.Controls.AddRange(sections);

            this.Controls.Add(banner);
        }

        /// <summary>
        /// Writes only the inner HTML, so the "uninclused" tag given to the base is never emitted.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            this.RenderChildren(writer);
        }
    }
}
