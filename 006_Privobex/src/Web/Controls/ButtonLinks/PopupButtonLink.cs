namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// Opens its href in a new window.
    /// </summary>
    public class PopupButtonLink : ButtonLink
    {
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.Attributes["onclick"] = "window.open(this.href, this.target || '_blank'); return false;";
            base.WriteHtml(writer);
        }
    }
}
