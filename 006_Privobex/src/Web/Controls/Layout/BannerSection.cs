using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A section of a banner, with an optional label above its content.
    /// </summary>
    public class BannerSection : Div
    {
        public BannerSection(params object[] content)
            : base(content)
        {
            this.Classes.Add("banner-section");
        }
        public BannerSection(string label, params object[] content)
            : base(content)
        {
            this.Label = label;
            this.Classes.Add("banner-section");
        }

        public string Label { get; set; }

        protected override void WriteInnerHtml(SlimHtmlTextWriter writer)
        {
            // A null or empty label writes no label element.
            if (!string.IsNullOrEmpty(this.Label))
            {
                writer.WriteStartTag("label");
                // Encoded, so markup in the label shows as text.
                writer.WriteEncodedText(this.Label);
                writer.WriteEndTag();
            }

            base.WriteInnerHtml(writer);
        }
    }
}
