namespace Privobex.Web.Controls
{
    /// <summary>
    /// A label element around the given content.
    /// </summary>
    public class Label : Element
    {
        public Label(params object[] content)
            : base("label", content)
        {
        }
    }
}
