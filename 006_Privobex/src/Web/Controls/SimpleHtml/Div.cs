namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as div; content goes to Element.
    /// </summary>
    public class Div : Element
    {
        public Div()
            : base("div")
        {
        }
        public Div(object content)
            : base("div", content)
        {
        }
        public Div(params object[] content)
            : base("div", content)
        {
        }
    }
}
