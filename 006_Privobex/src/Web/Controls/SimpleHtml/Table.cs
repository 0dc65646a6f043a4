namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as table; content goes to Element.
    /// </summary>
    public class Table : Element
    {
        public Table()
            : base("table")
        {
        }
        public Table(object content)
            : base("table", content)
        {
        }
        public Table(params object[] content)
            : base("table", content)
        {
        }
    }
}
