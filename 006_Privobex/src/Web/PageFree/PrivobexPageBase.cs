/*
 * Web Forms page base that gathers head and main content in its own containers and collects client
 * resources through a resource manager. A faux master page renders them, chosen by whether the
 * request is modal. It also offers partial rendering of one control by ID, a close-modal response,
 * and the script call that sets up a modal from the page type's ModalPage attribute and help URL.
 * Subclasses build their controls in CreateChildControls and can add faux master replacements.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using static Privobex.PrivobexLib;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;

namespace Privobex.Web.PageFree
{
    [Undisclosed]
    public abstract class PrivobexPageBase : Page, IPrivobexPage, IClientResourceHost, IMandatoryClientIdPolicyContainer
    {
        private IClientResourceManager ctlClientResourceManager = new ClientResourceManager();
        private Control ctlHeadContent = new SimpleControlCollection();
        private Control ctlMainContent = new SimpleControlCollection();

        protected abstract override void CreateChildControls();
        /// <summary>
        /// Modal requests get the modal layout and others the normal one. Subclasses can choose
        /// another.
        /// </summary>
        protected virtual FauxMasterPage FauxMasterPage => this.IsModal() ? FauxMasterPages.ModalPage : FauxMasterPages.NonModalPage;

        public ControlCollection HeadContent => ctlHeadContent.Controls;
        public ControlCollection MainContent => ctlMainContent.Controls;
        HttpContext IPrivobexPage.Context => Context;

        /// <summary>
        /// Gets Base Help URL
        /// </summary>
        public virtual string GetHelpUrl()
        {
            return null;
        }

        /// <summary>
        /// The error flag makes any use of `Controls` on this type a compile error, which steers
        /// callers to MainContent.
        /// </summary>
        [Obsolete("Use MainContent property instead.", true)]
        protected ControlCollection Controls => MainContent;
        /// <summary>
        /// Refresh arguments used for Closing a Modal Dialog that's been opened by an Otter page; supports refreshing the page behind modal, and redirecting the page behind modal
        /// </summary>
        public CloseModalOptions CloseModalOptions { get; set; }

        /// <summary>
        /// Tells the ID policy walk that content under this page does not need generated client
        /// IDs.
        /// </summary>
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => false;

        public void IncludeClientResource(IClientResource script)
        {
            ((IClientResourceHost)this.ctlClientResourceManager).IncludeClientResource(script);
        }
        protected virtual void FullRender(HtmlTextWriter writer)
        {
            // Title and the two containers are passed as named replacements, and
            // GetAdditionalFauxMasterPageReplacements can add more. Scripts added through
            // IncludeClientResource go to the resource manager, not to HeadContent.
            this.FauxMasterPage.Render(writer, new { Title, HeadContent = ctlHeadContent, Content = ctlMainContent }, this.GetAdditionalFauxMasterPageReplacements());
        }
        protected virtual void PartialRender(HtmlTextWriter writer, string data)
        {
            if (!string.IsNullOrWhiteSpace(data))
            {
                // Page.FindControl searches by ID. When no match is found, or data is blank, the
                // fallback message shows the HTML-encoded data.
                var ctl = this.FindControl(data);
                if (ctl != null)
                {
                    ctl.RenderControl(writer);
                    return;
                }
            }

            writer.Write("PartialRender has not been implemented. (Data = " + HttpUtility.HtmlEncode(data ?? "null") + ")");
        }

        protected virtual void RenderCloseWindow(HtmlTextWriter writer, CloseModalOptions options)
        {
            // RedirectParentUrl becomes a quoted script string, or a bare `null` when empty.
            // TriggerRefresh becomes `true` or `false`, and the modal arguments become JSON. All
            // of these go into the shared close-modal template.
            SimplePageBase.CloseModalFauxMasterPage.Value.Render(writer, new
            {
                RedirectParentUrl = new LiteralControl(!string.IsNullOrEmpty(options.RedirectParentUrl) ? HttpUtility.JavaScriptStringEncode(options.RedirectParentUrl, true) : "null"),
                TriggerRefresh = options.TriggerRefresh ? "true" : "false",
                ModalArgs = new LiteralControl(PrivobexLib.Util.JavaScript.ToJson(options.CloseModalArgs))
            });
        }

        /// <summary>
        /// Gets additional Fauxmaster page replacements for full renders of the page.
        /// </summary>
        /// <returns>Any type with properties to be used as replacement values.</returns>
        protected virtual object GetAdditionalFauxMasterPageReplacements()
        {
            return null;
        }

        protected static KeyValuePair<string, object> Arg(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        private void WriteInitModal(HtmlTextWriter w)
        {
            var modalAttributeInfo = this.GetType().GetCustomAttribute<ModalPageAttribute>();

            w.Write("inedojq_initmodal(");
            // NullIf turns an empty help URL and zero sizes into null, so only sizes set on the
            // ModalPage attribute are sent. Without the attribute, all four sizes are null.
            PrivobexLib.Util.JavaScript.WriteJson(w, new
            {
                helpUrl = this.GetHelpUrl().NullIf(string.Empty),
                minWidth = modalAttributeInfo?.MinimumWidth.NullIf(0),
                minHeight = modalAttributeInfo?.MinimumHeight.NullIf(0),
                width = modalAttributeInfo?.Width.NullIf(0),
                height = modalAttributeInfo?.Height.NullIf(0),
            });
            w.Write(");");
        }
    }

    /// <summary>
    /// Builds the same initmodal call as the page base method, for any IPrivobexPage.
    /// </summary>
    internal static class IPrivobexPageExtensions
    {
        /// <summary>
        /// Same output as the page method, but works for any IPrivobexPage, including pages that do
        /// not derive from this base.
        /// </summary>
        public static void WriteInitModal(this IPrivobexPage page, HtmlTextWriter w)
        {
            var modalPage = page.GetType().GetCustomAttribute<ModalPageAttribute>();

            w.Write("inedojq_initmodal(");
            PrivobexLib.Util.JavaScript.WriteJson(
                w,
                new
                {
                    helpUrl = page.GetHelpUrl().NullIf(string.Empty),
                    minWidth = modalPage?.MinimumWidth.NullIf(0),
                    minHeight = modalPage?.MinimumHeight.NullIf(0),
                    width = modalPage?.Width.NullIf(0),
                    height = modalPage?.Height.NullIf(0),
                }
            );
            w.Write(");");
        }
    }
}
