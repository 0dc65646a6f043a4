namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// Opens its href in a modal dialog.
    /// </summary>
    public class OpenModalButtonLink : ButtonLink
    {
        public OpenModalButtonLink()
        {
        }
        public OpenModalButtonLink(string href, string text)
            : base(href, text)
        {
        }

        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }
        public int? ModalWidth { get; set; }
        public int? ModalHeight { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // All three close settings may be set, but only one is sent: refresh first, then
            // redirect, then partial update.
            this.Attributes["onclick"] = AhControls.BuildOpenModalScript(this.RefreshOnClose, this.RedirectToOnClose, this.UpdateOnClose, this.ModalWidth, this.ModalHeight);
            base.WriteHtml(writer);
        }
    }
}
