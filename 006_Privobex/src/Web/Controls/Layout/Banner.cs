using System.Collections.Generic;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// The page's banner: its sections inside the "banner-wrapper" div, the first of them the
    /// title when one is given.
    /// </summary>
    public class Banner : Div
    {
        public Banner(params BannerSection[] content)
            : base((object)content)
        {
            this.Classes.Add("content");
        }
        public Banner(IEnumerable<BannerSection> content)
            : base(content)
        {
            this.Classes.Add("content");
        }
        public Banner(string title, params BannerSection[] content)
            : base(new BannerSection(new H1(title)), content)
        {
            this.Classes.Add("content");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // A hidden banner writes nothing, its wrapper divs included.
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteAttribute("id", "banner-wrapper");
            writer.WriteStartTag("div");
            writer.WriteClassAttribute("content-container banner");
            base.WriteHtml(writer);
            writer.WriteEndTag();
            writer.WriteEndTag();
        }
    }
}
