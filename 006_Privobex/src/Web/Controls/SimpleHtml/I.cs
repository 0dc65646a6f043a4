namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// The constructors only fix the tag as i; content goes to Element.
    /// </summary>
    public class I : Element
    {
        public I()
            : base("i")
        {
        }
        public I(object content)
            : base("i", content)
        {
        }
        public I(params object[] content)
            : base("i", content)
        {
        }
    }
}
