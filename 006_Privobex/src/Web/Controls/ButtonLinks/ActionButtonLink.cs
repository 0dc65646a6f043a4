using System.Collections.Generic;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// A button that runs a server action when clicked, after an optional confirmation.
    /// </summary>
    public class ActionButtonLink : ButtonLink, IActionPoster
    {
        public ActionButtonLink()
        {
        }
        public ActionButtonLink(ActionHandlerDirective actionHandler, string text)
            : base(actionHandler?.NavigateUrl, text)
        {
            this.ActionHandler = actionHandler;
        }

        public ActionHandlerDirective ActionHandler { get; set; }
        public string ConfirmationMessage { get; set; }
        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        public PartialRenderDirective UpdateOnClose { get; set; }

        /// <summary>
        /// The action script is requested for any page showing this button.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources() => new[] { PrivobexLibWebCR.inedojq_actionhyperlink };

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Href is taken again from ActionHandler at write time, replacing any Href set
            // directly.
            this.Href = this.ActionHandler?.NavigateUrl;
            // Any onclick already set is replaced.
            this.Attributes["onclick"] = this.BuildActionPostAttribute();
            base.WriteHtml(writer);
        }
    }
}
