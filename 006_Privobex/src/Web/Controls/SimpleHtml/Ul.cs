namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as ul; content goes to Element.
    /// </summary>
    public class Ul : Element
    {
        public Ul()
            : base("ul")
        {
        }
        public Ul(object content)
            : base("ul", content)
        {
        }
        public Ul(params object[] content)
            : base("ul", content)
        {
        }
    }
}
