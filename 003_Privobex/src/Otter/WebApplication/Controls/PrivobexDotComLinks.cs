/*
 * Builds new-tab links to pages on the vendor's main site by joining a relative path with this
 * class's own tracking parameters; the static helpers supply the support page and the self-service
 * licensing guide.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls;

public class PrivobexDotComLinks : A
{
    /// <summary>
    /// These tracking parameters differ from the campaign value that PrivobexDocsLink uses.
    /// </summary>
    private const string utm_bits = "utm_source=otter&utm_medium=product&utm_campaign=otter2023";

    public PrivobexDotComLinks(string relativeDocsPath, string text, params object[] content) : base(content.Where(c => c != null))
    {
        // The path is appended as given; unlike PrivobexDocsLink, no '#' fragment is split off and
        // moved after the query.
        this.Href = "https://vendor.example/" + relativeDocsPath + "?" + utm_bits;
        this.Target = "_blank";

        // Null text leaves only the non-null content as the link body.
        if (text != null)
            this.InnerText = text;
    }

    public static PrivobexDotComLinks HelpatPrivobex(string text = "Help at vendor.example", object content = null)
    {
        return new PrivobexDotComLinks("support", text, content);
    }

    public static PrivobexDotComLinks LicenseSelfServiceKb1810(string text = "KB#1810 MyVendor: Self-Service Licensing and Renewal Guide", object content = null)
    {
        return new PrivobexDotComLinks("support/kb/1810", text, content);
    }
}
