namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as li; content goes to Element.
    /// </summary>
    public class Li : Element
    {
        public Li()
            : base("li")
        {
        }
        public Li(object content)
            : base("li", content)
        {
        }
        public Li(params object[] content)
            : base("li", content)
        {
        }
    }
}
