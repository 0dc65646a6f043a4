/*
 * A hyperlink that opens a framed modal dialog. It declares the framed-dialog client resource, and
 * when its attributes render it sets onclick from BuildOnClickAttribute. The size, resizing and
 * on-close properties, together with UpdateOnClose, are settings it carries as an IModalOpener.
 */
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public class ModalHyperLink : A, IModalOpener
    {
        /// <summary>
        /// Defaults to a directive with no target and the fixed data "no-data", so reading Data
        /// never falls back to Target.ID, while GetSelector returns null.
        /// </summary>
        public PartialRenderDirective UpdateOnClose { get; set; } = new PartialRenderDirective
        {
            Data = "no-data",
            Target = null
        };

        public ModalHyperLink()
        {
        }
        public ModalHyperLink(object content)
            : base(content)
        {
        }
        public ModalHyperLink(params object[] content)
            : base(content)
        {
        }

        public ModalHyperLink(string href, string text)
            : base(href, text)
        {
        }
        public ModalHyperLink(string href, string text, object content)
            : base(href, text, content)
        {
        }
        public ModalHyperLink(string href, string text, params object[] content)
            : base(href, text, content)
        {
        }

        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }
        public bool Resizable { get; set; }
        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }

        protected override void AddRequiredClientResources(Privobex.Web.ClientResources.IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.inedojq_frameddialog);
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Assigned on every render, so any onclick set earlier is replaced; it is set before
            // the base call so it is already in Attributes when they are written.
            this.Attributes["onclick"] = this.BuildOnClickAttribute();
            base.AddAttributesToRender(writer);
        }
    }
}
