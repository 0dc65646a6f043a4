namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as th; content goes to Element.
    /// </summary>
    public class Th : Element
    {
        public Th()
            : base("th")
        {
        }
        public Th(object content)
            : base("th", content)
        {
        }
        public Th(params object[] content)
            : base("th", content)
        {
        }
    }
}
