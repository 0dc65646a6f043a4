using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// The page's content area: a "content" div inside a "content-container" div.
    /// </summary>
    public class ContentContainer : Div
    {
        /// <summary>
        /// A "content" div, wrapped when written in a "content-container" div.
        /// </summary>
        public ContentContainer()
        {
            this.Classes.Add("content");
        }
        public ContentContainer(params object[] content)
            : base(content)
        {
            this.Classes.Add("content");
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // When hidden, nothing is written, the outer div included.
            if (!this.Visible)
                return;

            writer.WriteStartTag("div");
            writer.WriteClassAttribute("content-container");
            base.WriteHtml(writer);
            writer.WriteEndTag();
        }
    }
}
