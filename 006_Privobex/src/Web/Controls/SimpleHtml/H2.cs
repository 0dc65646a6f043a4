namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as h2; content goes to Element.
    /// </summary>
    public class H2 : Element
    {
        public H2()
            : base("h2")
        {
        }
        public H2(object content)
            : base("h2", content)
        {
        }
        public H2(params object[] content)
            : base("h2", content)
        {
        }
    }
}
