namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// Closes the modal dialog the page is shown in, or else the window.
    /// </summary>
    public class CloseModalButtonLink : ButtonLink
    {
        public CloseModalButtonLink()
            : this("Cancel")
        {
        }
        public CloseModalButtonLink(string text)
            : base("#", text)
        {
        }

        /// <summary>
        /// Refreshes the page that opened the dialog when it closes.
        /// </summary>
        public bool TriggerRefresh { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            var refresh = this.TriggerRefresh ? "true" : "false";
            this.Attributes["onclick"] =
                "var f = parent.jQuery && parent.jQuery('iframe[name=\"' + window.name + '\"]');"
                + "if (f && f.length) f.trigger('dialogclose',{refreshOnClose:" + refresh + "}); else window.close();"
                + "return false;";
            base.WriteHtml(writer);
        }
    }
}
