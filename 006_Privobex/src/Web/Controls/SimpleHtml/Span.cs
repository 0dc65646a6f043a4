namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as span; content goes to Element.
    /// </summary>
    public class Span : Element
    {
        public Span()
            : base("span")
        {
        }
        public Span(object content)
            : base("span", content)
        {
        }
        public Span(params object[] content)
            : base("span", content)
        {
        }

        /// <summary>
        /// Reads and writes the title attribute, which browsers show as a tooltip.
        /// </summary>
        public string Title
        {
            get => this.Attributes["title"];
            set => this.Attributes["title"] = value;
        }
    }
}
