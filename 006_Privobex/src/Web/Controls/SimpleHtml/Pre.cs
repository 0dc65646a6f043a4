namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as pre; content goes to Element.
    /// </summary>
    public class Pre : Element
    {
        public Pre()
            : base("pre")
        {
        }
        public Pre(object content)
            : base("pre", content)
        {
        }
        public Pre(params object[] content)
            : base("pre", content)
        {
        }
    }
}
