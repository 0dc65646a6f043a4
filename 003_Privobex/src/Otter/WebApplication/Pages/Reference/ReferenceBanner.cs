/*
 * Builds a Banner headed by a "Reference" breadcrumb that links to the reference overview page,
 * followed by a title heading and then any extra sections in the order given. WriteHtml writes
 * only the children, so the element's own tag never reaches the output.
 */
using Privobex.Otter.WebApplication.Pages.Reference;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Reference;

internal sealed class ReferenceBanner : Element
{
    public ReferenceBanner(string bannerTitle, params BannerSection[] sections)
        : base("uninclused")
    {
        // An explicit null passed for the params array is rejected here.
        if (sections == null)
            throw new ArgumentNullException(nameof(sections));

        this.Banner = new(new BannerSection(new Breadcrumb { { "Reference", ReferenceOverviewPage.BuildUrl() } }, new H1(bannerTitle)));
        // The cast is needed to reach the Banner's child control collection.
        foreach (var s in sections)
            ((SimplePageControl)this.Banner).Controls.Add(s);

        this.Controls.Add(this.Banner);
    }

    public Banner Banner { get; }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        this.WriteInnerHtml(writer);
    }
}
