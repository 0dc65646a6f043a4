/*
 * Banner that passes true as the first OtterBanner constructor argument, along with the title and
 * sections.
 */
using Privobex.Otter.WebApplication.Controls.Layout;
using Privobex.Web.Controls.Layout;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class OtterAdminBanner : OtterBanner
    {
        public OtterAdminBanner(string bannerTitle, params BannerSection[] sections)
            : base(true, bannerTitle, sections)
        {
        }
    }
}
