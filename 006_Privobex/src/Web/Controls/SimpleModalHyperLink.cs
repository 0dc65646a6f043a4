/*
 * Renders a link whose click opens its href in a framed modal dialog through the
 * inedojq_frameddialog jQuery plugin instead of navigating. The dialog options come from the
 * link's properties and are written into the onclick attribute as a JavaScript object literal.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;
namespace Privobex.Web.Controls
{
    [Privobex.Undisclosed]
    public class SimpleModalHyperLink :  A
    {
        public SimpleModalHyperLink()
        {
            ControlDefaulter.InitializeControl(this);
        }
        public SimpleModalHyperLink(object content)
             : base(content)
        {
            ControlDefaulter.InitializeControl(this);
        }
        public SimpleModalHyperLink(params object[] content)
            : base(content)
        {
            ControlDefaulter.InitializeControl(this);
        }
        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            host.IncludeClientResource(PrivobexLibCR.inedojq_frameddialog);
        }
        public int ModalWidth { get; set; }
        public int ModalHeight { get; set; }
        public bool Resizable { get; set; }
        public bool RefreshOnClose { get; set; }
        public string RedirectToOnClose { get; set; }
        /// <summary>
        /// This is non-null by default, so a partialrender option is written unless it is set to
        /// null.
        /// </summary>
        public PartialRenderDirective UpdateOnClose { get; set; }  = new PartialRenderDirective { Data = "no-data", Target = null };

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // Any onclick set by the caller is dropped and replaced by the dialog call.
            Attributes.Remove("onclick");
            Attributes[HtmlTextWriterAttribute.Onclick.ToString().ToLower()] = BuildOnClickAttribute(this);
            base.AddAttributesToRender(writer);
        }

        private static string BuildOnClickAttribute(SimpleModalHyperLink link)
        {
            var onclickBuilder = new StringBuilder();
            onclickBuilder.Append("{");
            // bool.ToString gives "True" or "False", so the value is lowercased to make a
            // JavaScript literal.
            onclickBuilder.AppendFormat("resizable: {0}", link.Resizable.ToString().ToLower());
            onclickBuilder.AppendFormat(",refreshOnClose: {0}", link.RefreshOnClose.ToString().ToLower());
            if (!string.IsNullOrEmpty(link.RedirectToOnClose))
            {
                onclickBuilder.AppendFormat(",redirectToOnClose: '{0}'", HttpUtility.JavaScriptStringEncode(link.RedirectToOnClose.ToString()));
            }
            if (link.UpdateOnClose != null)
            {
                // The selector and data are encoded for a single-quoted JavaScript string and then
                // HTML-encoded.
                onclickBuilder.AppendFormat(",partialrender:{{selector:'{0}',headerArgs:'{1}'}}", HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(link.UpdateOnClose.GetSelector())), HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(link.UpdateOnClose.Data)));
            }
            // Width and height are written only when positive; zero or less leaves them out.
            if (link.ModalWidth > 0)
            {
                onclickBuilder.AppendFormat(",width:{0}", link.ModalWidth);
            }
            if (link.ModalHeight > 0)
            {
                onclickBuilder.AppendFormat(",height:{0}", link.ModalHeight);
            }
            onclickBuilder.Append("}");
            // With Resizable true, UpdateOnClose null and ModalWidth 600, this yields
            // "$.inedojq_frameddialog(this.href,{resizable: true,refreshOnClose:
            // false,width:600});return false;", where return false stops the browser from
            // following the link.
            return string.Format("$.inedojq_frameddialog(this.href,{0});return false;", onclickBuilder.ToString());
        }
    }
}
