namespace Privobex.Web.Controls.SimpleHtml
{
    public class A : Element
    {
        public A()
            : base("a")
        {
        }
        public A(object content)
            : base("a", content)
        {
        }
        public A(params object[] content)
            : base("a", content)
        {
        }
        /// <summary>
        /// The text becomes the element's content, and the href is stored in its attribute.
        /// </summary>
        public A(string href, string text)
            : base("a", text)
        {
            this.Href = href;
        }
        public A(string href, string text, object content)
            : base("a", text, content)
        {
            this.Href = href;
        }
        public A(string href, string text, params object[] content)
            : base("a", text, content)
        {
            this.Href = href;
        }

        /// <summary>
        /// Each property reads and writes the attribute of the same name, so it shares storage with
        /// Attributes.
        /// </summary>
        public string Href
        {
            get => this.Attributes["href"];
            set => this.Attributes["href"] = value;
        }
        public string Target
        {
            get => this.Attributes["target"];
            set => this.Attributes["target"] = value;
        }
        public string Title
        {
            get => this.Attributes["title"];
            set => this.Attributes["title"] = value;
        }
    }
}
