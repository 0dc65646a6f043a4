namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as h3; content goes to Element.
    /// </summary>
    public class H3 : Element
    {
        public H3()
            : base("h3")
        {
        }
        public H3(object content)
            : base("h3", content)
        {
        }
        public H3(params object[] content)
            : base("h3", content)
        {
        }
    }
}
