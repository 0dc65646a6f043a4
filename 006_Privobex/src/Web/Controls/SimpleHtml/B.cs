namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as b; content goes to Element.
    /// </summary>
    public class B : Element
    {
        public B()
            : base("b")
        {
        }
        public B(object content)
            : base("b", content)
        {
        }
        public B(params object[] content)
            : base("b", content)
        {
        }
    }
}
