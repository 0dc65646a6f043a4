/*
 * Base for a DP control rendered as a div. It lists its client resources, requires a client id,
 * and writes a script after its own markup that starts the DP context once the page has loaded.
 * Subclasses supply the resource base path, the HTML stream and the DpContextInvocation, and
 * handle posted requests through ProcessRequest.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Web.DP
{
    public abstract class DpControlBase : Element
    {
        public DpControlBase() : base("div")
        {
            // Needed because AddAttributesToRender throws without a ClientID, and the generic
            // subclass uses ClientID as the root element id.
            this.IsIdRequired = true;
        }

        public string PostUrl { get; set; }
        public string RedirectUrl { get; set; }
        public virtual int? RefreshInterval => null;
        public CloseModalOptions CloseModalOptions { get; set; }

        /// <summary>
        /// Paths are lowercased: a base path of "Controls/MyGrid" gives "controls/mygrid.css" and
        /// "controls/mygrid.js".
        /// </summary>
        protected virtual StylesheetResource GetStylesheetResource()
            => new StylesheetResource(this.GetBaseResourcePath().ToLower() + ".css");
        protected virtual JavascriptResource GetJavascriptResource()
            => new JavascriptResource(this.GetBaseResourcePath().ToLower() + ".js");

        protected override void AddRequiredClientResources(IClientResourceHost host)
        {
            // The DP library script is included before the control's own script. A null resource
            // returned by an override is skipped.
            host.IncludeClientResource(PrivobexLibCR.DP);
            var javascript = this.GetJavascriptResource();
            if (javascript != null)
                host.IncludeClientResource(javascript);
            var stylesheet = this.GetStylesheetResource();
            if (stylesheet != null)
                host.IncludeClientResource(stylesheet);
            base.AddRequiredClientResources(host);
        }
        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            if (string.IsNullOrEmpty(this.ClientID))
                throw new InvalidOperationException("Cannot render a DpControlBase without a ClientId");

            base.AddAttributesToRender(writer);
        }
        protected override void Write(HtmlTextWriter writer, Action<HtmlTextWriter> innerStrategy)
        {
            base.Write(writer, innerStrategy);
            // The $(function(){...}) wrapper defers the invocation until the DOM is ready; a null
            // invocation leaves the handler empty.
            writer.Write("<script type=\"text/javascript\">");
            writer.Write("$(function(){");
            this.GetDpContextInvocation()?.Write(writer);
            writer.Write("});");
            writer.Write("</script>");
        }

        public abstract void ProcessRequest(HttpContext context);
        public abstract DpContextInvocation GetDpContextInvocation();

        public virtual ISimpleControl CreateMainContentControl()
        {
            return this;
        }
        /// <summary>
        /// Copies every writable, non-indexed public property of the runtime source type that the
        /// target has too. A property without a getter throws.
        /// </summary>
        protected static void CopyProperties<TSource, TTarget>(TSource source, TTarget target) where TTarget : TSource
        {
            var props = source.GetType().GetProperties();

            foreach (var prop in props)
            {
                // The DeclaringType test skips properties declared on a more derived runtime
                // source type that the target does not inherit. For example, when the source is a
                // subclass instance and the target is a different TSource-derived object, the
                // subclass's own properties are not copied.
                if (!prop.CanWrite || prop.GetIndexParameters().Length > 0 || !prop.DeclaringType.IsInstanceOfType(target))
                    continue;
                prop.SetValue(target, prop.GetValue(source));
            }
        }

        protected abstract string GetBaseResourcePath();
        protected abstract Stream GetHtmlStream();
    }
}
