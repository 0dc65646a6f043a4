namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as tr; content goes to Element.
    /// </summary>
    public class Tr : Element
    {
        public Tr()
            : base("tr")
        {
        }
        public Tr(object content)
            : base("tr", content)
        {
        }
        public Tr(params object[] content)
            : base("tr", content)
        {
        }
    }
}
