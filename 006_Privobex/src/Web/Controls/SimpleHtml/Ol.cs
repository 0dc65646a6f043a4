namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as ol; content goes to Element.
    /// </summary>
    public class Ol : Element
    {
        public Ol()
            : base("ol")
        {
        }
        public Ol(object content)
            : base("ol", content)
        {
        }
        public Ol(params object[] content)
            : base("ol", content)
        {
        }
    }
}
