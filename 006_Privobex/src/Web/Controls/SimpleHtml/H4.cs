namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as h4; content goes to Element.
    /// </summary>
    public class H4 : Element
    {
        public H4()
            : base("h4")
        {
        }
        public H4(object content)
            : base("h4", content)
        {
        }
        public H4(params object[] content)
            : base("h4", content)
        {
        }
    }
}
