namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as h1; content goes to Element.
    /// </summary>
    public class H1 : Element
    {
        public H1()
            : base("h1")
        {
        }
        public H1(object content)
            : base("h1", content)
        {
        }
        public H1(params object[] content)
            : base("h1", content)
        {
        }
    }
}
