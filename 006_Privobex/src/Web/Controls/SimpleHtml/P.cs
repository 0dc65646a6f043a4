namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as p; content goes to Element.
    /// </summary>
    public class P : Element
    {
        public P()
            : base("p")
        {
        }
        public P(object content)
            : base("p", content)
        {
        }
        public P(params object[] content)
            : base("p", content)
        {
        }
    }
}
