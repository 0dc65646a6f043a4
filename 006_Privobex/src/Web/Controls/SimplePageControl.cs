namespace Privobex.Web.Controls
{
    /// <summary>
    /// A container with no element of its own; subclasses write their own HTML or let the
    /// children be written.
    /// </summary>
    public class SimplePageControl : Element
    {
        public SimplePageControl()
            : base("div")
        {
        }
        public SimplePageControl(object content)
            : base("div", content)
        {
        }
        public SimplePageControl(params object[] content)
            : base("div", content)
        {
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.Visible)
                this.WriteInnerHtml(writer);
        }
    }
}
