/*
 * Base handlers for pages that render an HTML shell on GET and take JSON on POST. The non-generic
 * DpPageBase holds the request context, a client resource manager rooted at /resources, the
 * modal-close state, and error handling that turns POST failures into DpException. The generic
 * class runs each request: ProcessRequest stores the URL and context and requires that Initialize
 * ran through base. It then either gathers scripts and styles and renders through a faux master
 * page, or hands the POST to ProcessPostRequest. Once CloseModalOptions is set, GET renders a
 * close-window page instead of the normal page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using static Privobex.PrivobexLib;
using static Privobex.PrivobexLib.Util;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    public abstract class DpPageBase : SimpleHandler, IClientResourceHost
    {
        internal DpPageBase()
        {
            // Resource paths are mapped to disk through MapDiskPath, which uses Context; before
            // Context is set, it falls back to the current request.
            this.ctlClientResourceManager = new ClientResourceManager("/resources", this.MapDiskPath);
        }

        public void IncludeClientResource(ClientResource script)
        {
            this.ctlClientResourceManager.IncludeClientResource(script);
        }

        /// <summary>
        /// ProcessRequest sets this before Initialize runs, so it is null when the object is
        /// constructed; IsPartialRender and MapDiskPath both allow for null.
        /// </summary>
        public HttpContext Context { get; internal set; }
        /// <summary>
        /// Null means the page stays open. Any CloseModalWindow overload creates it, and a default
        /// POST reply then carries it in a header unless a redirect is set.
        /// </summary>
        public CloseModalOptions CloseModalOptions { get; set; }

        public virtual ISimpleControl GetNavigationBar()
        {
            return null;
        }
        public virtual ISimpleControl GetNotificationBar()
        {
            return null;
        }

        protected sealed override string ResponseContentType
        {
            get { return base.ResponseContentType; }
        }
        protected sealed override Encoding ResponseContentEncoding
        {
            get { return base.ResponseContentEncoding; }
        }
        protected sealed override bool IsReusable
        {
            get { return base.IsReusable; }
        }

        private string MapDiskPath(string path)
        {
            return (this.Context ?? HttpContextThatWorksOnLinux.Current).Server.MapPath(path);
        }

        internal ClientResourceManager ctlClientResourceManager { get; }

        public virtual string GetHelpUrl()
        {
            return null;
        }

        protected static KeyValuePair<string, object> Arg(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>
        /// Rethrows instead of writing a response. POST errors are wrapped in DpException, and GET
        /// errors become HttpException with the original as inner exception.
        /// </summary>
        protected override void ProcessError(HttpContext context, Exception ex)
        {
            // AJAX request must not be an HttpException (which can return HTML/Unformatted text)
            if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                throw new DpException(ex);
            else
                throw new HttpException(ex.Message, ex);
        }

        /// <summary>
        /// Copies every writable, non-indexed public property found on the runtime type of source
        /// that target has too; TTarget : TSource only guarantees the declared ones.
        /// </summary>
        protected static void CopyProperties<TSource, TTarget>(TSource source, TTarget target) where TTarget : TSource
        {
            foreach (var prop in source.GetType().GetProperties())
            {
                // Example: if source is a subclass instance with an extra property Extra and
                // target is that subclass too, Extra is copied. If target is only a TSource, the
                // IsInstanceOfType check skips Extra.
                if (!prop.CanWrite || prop.GetIndexParameters().Length > 0 || !prop.DeclaringType.IsInstanceOfType(target))
                    continue;
                prop.SetValue(target, prop.GetValue(source));
            }
        }
        /// <summary>
        /// True when ModalPageAttribute is found on the page's runtime type; this choice picks the
        /// faux master page and adds the modal init script.
        /// </summary>
        public bool IsModal()
        {
            return this.GetType().GetCustomAttribute<ModalPageAttribute>() != null;
        }
        public bool IsPartialRender()
        {
            // Any non-empty ah-partialrender request header counts; the result is false while no
            // context is set.
            return this.Context != null && !string.IsNullOrEmpty(this.Context.Request.Headers["ah-partialrender"]);
        }
        /// <summary>
        /// Each overload creates the options on first use and sets only its own field, so calls
        /// combine: CloseModalWindow(true) then CloseModalWindow(url) keeps both refresh and
        /// redirect.
        /// </summary>
        public void CloseModalWindow()
        {
            if (this.CloseModalOptions == null)
                this.CloseModalOptions = new CloseModalOptions();
        }
        public void CloseModalWindow(bool triggerRefresh)
        {
            if (this.CloseModalOptions == null)
                this.CloseModalOptions = new CloseModalOptions();
            this.CloseModalOptions.TriggerRefresh = triggerRefresh;
        }
        public void CloseModalWindow(string parentUrl)
        {
            if (this.CloseModalOptions == null)
                this.CloseModalOptions = new CloseModalOptions();
            this.CloseModalOptions.RedirectParentUrl = parentUrl;
        }
        /// <summary>
        /// TriggerRefresh is forced to false, so passing args cancels a refresh requested by an
        /// earlier CloseModalWindow(true).
        /// </summary>
        public void CloseModalWindowWithArgs(object args)
        {
            if (this.CloseModalOptions == null)
                this.CloseModalOptions = new CloseModalOptions();
            this.CloseModalOptions.TriggerRefresh = false;
            this.CloseModalOptions.CloseModalArgs = args;
        }
        public void WriteInitModal(TextWriter w)
        {
            // When the attribute is absent, the ?. operator makes every size null; each size then
            // goes through NullIf with 0, and the help URL goes through NullIf with an empty
            // string.
            var attrib = this.GetType().GetCustomAttribute<ModalPageAttribute>();
            w.Write("inedojq_initmodal(");
            Util.JavaScript.WriteJson(w, new { helpUrl = this.GetHelpUrl().NullIf(string.Empty), minWidth = attrib?.MinimumWidth.NullIf(0), minHeight = attrib?.MinimumHeight.NullIf(0), width = attrib?.Width.NullIf(0), height = attrib?.Height.NullIf(0) });
            w.Write(");");
        }
    }

    /// <summary>
    /// TDataOut is the model sent to the browser and TDataIn the posted model; both need
    /// parameterless constructors for JSON and CreateInitialData.
    /// </summary>
    public abstract class DpPageBase<TDataIn, TDataOut> : DpPageBase, IDpContextHost<TDataIn, TDataOut>
        where TDataIn : class, new()
        where TDataOut : class, new()
    {
        /// <summary>
        /// Only the base Initialize sets this. ProcessRequest checks it after calling Initialize,
        /// so an override that skips base.Initialize fails at once.
        /// </summary>
        private bool initialized;
        private string overriddenTitle;

        /// <summary>
        /// One base path serves the .html, .js and .css lookups; the .html name keeps its case,
        /// while .js and .css are lowercased.
        /// </summary>
        protected abstract string GetBaseResourcePath();

        protected DpPageBase()
        {
        }

        public string PostUrl { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>
        /// An assigned title wins; otherwise PageTitleAttribute supplies it, and with neither the
        /// result is null. Assigning null brings back the attribute value.
        /// </summary>
        protected string Title
        {
            get
            {
                var title = this.overriddenTitle;
                if (title == null)
                {
                    var attrib = this.GetType().GetCustomAttribute<PageTitleAttribute>();
                    if (attrib == null) return null;
                    title = attrib.Title;
                }
                return title;
            }
            set
            {
                this.overriddenTitle = value;
            }
        }
        public virtual int? RefreshInterval
        {
            get { return null; }
        }
        protected virtual FauxMasterPage FauxMasterPage
        {
            get
            {
                if (!this.IsModal())
                    return FauxMasterPages.NonModalPage;
                else
                    return FauxMasterPages.ModalPage;
            }
        }

        /// <summary>
        /// Handles a default POST; the base ignores the posted data and returns fresh initial data.
        /// </summary>
        public virtual TDataOut ProcessData(TDataIn data)
        {
            return this.CreateInitialData();
        }
        public virtual TDataOut CreateInitialData()
        {
            return new TDataOut();
        }

        /// <summary>
        /// PostUrl and Context are set before Initialize so overrides can read them, and resources
        /// are gathered before RenderPage writes the head that lists them.
        /// </summary>
        protected sealed override void ProcessRequest(HttpContext context)
        {
            this.PostUrl = context.Request.Url.PathAndQuery;
            this.Context = context;
            this.Initialize();
            if (!this.initialized)
                throw new InvalidOperationException("DpPageBase was not initialized; when overriding Initialize(), make sure to call base.Initialize()");

            if (string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                this.IncludePageClientResources();

                // Buffering lets Clear discard partly written HTML when rendering throws, before
                // the exception goes on.
                context.Response.BufferOutput = true;
                context.Response.ContentType = "text/html";

                try
                {
                    using (var writer = new SlimHtmlTextWriter(context.Response.Output))
                    {
                        this.RenderPage(writer);
                    }
                }
                catch
                {
                    context.Response.Clear();
                    throw;
                }
            }
            else if (string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                this.ProcessPostRequest<TDataIn, TDataOut>();
            }
            else
            {
                throw new InvalidOperationException("Invalid request type.");
            }
        }
        /// <summary>
        /// By default, the content is the embedded resource named by the base path plus .html, read
        /// as UTF-8 and written out as literal HTML.
        /// </summary>
        protected virtual ISimpleControl CreateMainContentControl()
        {
            string html;
            using (var stream = new ClientResource(this.GetType().Assembly, this.GetBaseResourcePath() + ".html").Open(this.ctlClientResourceManager))
            using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
                html = reader.ReadToEnd();
            return new LiteralHtml(html, false);
        }
        /// <summary>
        /// Gives generated IDs to controls that need one but have none. A control's IsIdRequired
        /// overrides the inherited policy, and null keeps the parent's. Example: a top-level second
        /// control that requires an ID gets dp1, and its third child with a null policy gets
        /// dp1_dp2.
        /// </summary>
        private void SetControlIds(Element mainContentControl)
        {
            Action<IList<ISimpleControl>, bool?, string> setIds = null;
            setIds =
                (col, policy, parentId) =>
                {
                    for (int i = 0; i < col.Count; i++)
                    {
                        var c = col[i];
                        var policyContainer = c as IMandatoryClientIdPolicyContainer;
                        if (policyContainer != null)
                        {
                            var childPolicy = policyContainer.IsIdRequired ?? policy;
                            if (childPolicy == true && string.IsNullOrEmpty(policyContainer.ID))
                            {
                                if (!string.IsNullOrEmpty(parentId))
                                    policyContainer.ID = parentId + "_";
                                policyContainer.ID += "dp" + i;
                            }

                            var simplePageControl = c as SimplePageControl;
                            // Recursion only enters SimplePageControl containers that are also
                            // policy containers. The child's ID, possibly just generated, becomes
                            // the next prefix.
                            if (simplePageControl != null)
                                setIds(simplePageControl.Controls, childPolicy, policyContainer.ID);
                        }
                    }
                };
            // The top-level policy is false, so no control gets an ID unless it or an ancestor
            // asks for one.
            setIds(mainContentControl.Controls, false, null);
        }
        protected virtual void Initialize()
        {
            this.initialized = true;
        }
        /// <summary>
        /// Always includes the DP shim. Modal pages also get the modal init script, and the page's
        /// own .js and .css are added when their getters return non-null.
        /// </summary>
        protected virtual void IncludePageClientResources()
        {
            this.IncludeClientResource(DpShimCR.DP);

            if(this.IsModal())
                this.IncludeClientResource(PrivobexLibWebCR.inedojq_initmodal);

            var js = this.GetJavascriptResource();
            if (js != null)
                this.IncludeClientResource(js);

            var css = this.GetStylesheetResource();
            if (css != null)
                this.IncludeClientResource(css);
        }
        protected virtual void RenderPage(SlimHtmlTextWriter writer)
        {
            // A pending close request replaces the whole page with the close-window page.
            if (this.CloseModalOptions != null)
            {
                this.RenderCloseWindow(writer, this.CloseModalOptions);
                return;
            }

            var mainContent = this.CreateMainContentControl();
            if (mainContent is Element)
            {
                var mainContentEl = (Element)mainContent;
                this.SetControlIds(mainContentEl);
            }
            // The content is wrapped in a div with ID dp-root, the same value as RootElementId in
            // the context invocation.
            var renderMainContent =
                (Action<SlimHtmlTextWriter>)(
                    (w) =>
                    {
                        w.WriteStartTag("div");
                        writer.WriteAttribute("id", "dp-root");
                        mainContent.WriteHtml(w);
                        w.WriteEndTag();
                    });
            // Head order is resource tags, the anti-CSRF prefilter when enabled, modal init, page
            // additions, and then the script that builds DpContext on document ready.
            var renderHead =
                (Action<SlimHtmlTextWriter>)(
                    (w) =>
                    {
                        this.ctlClientResourceManager.WriteHtml(w);

                        if (AntiCsrfContext.EnableAntiCsrfTokenValidation)
                        {
                            // The prefilter factory is a non-public static member of
                            // AntiCsrfContext, so it is reached by reflection and called with the
                            // current context.
                            var method = typeof(AntiCsrfContext).GetMethod("CreateAjaxPreFilterControl", BindingFlags.Static | BindingFlags.NonPublic);
                            var control = (ISimpleControl)method.Invoke(null, new object[] { this.Context });
                            control.WriteHtml(w);
                        }

                        if (this.IsModal())
                        {
                            var modalAttrib = this.GetType().GetCustomAttribute<ModalPageAttribute>();
                            w.Write("<script type=\"text/javascript\">");
                            w.Write("$(function(){inedojq_initmodal(");
                            Util.JavaScript.WriteJson(w, new { helpUrl = this.GetHelpUrl().NullIf(string.Empty), minWidth = modalAttrib?.MinimumWidth.NullIf(0), minHeight = modalAttrib?.MinimumHeight.NullIf(0), width = modalAttrib?.Width.NullIf(0), height = modalAttrib?.Height.NullIf(0) });
                            w.Write(");});");
                            w.Write("</script>");
                        }

                        this.RenderAdditionalHeadContent(w);

                        writer.WriteLine("<script type=\"text/javascript\">/*<!--*/");
                        writer.Write("$(function(){");
                        writer.Write("if (DpContext) (new DpContext(");

                        var dpContextInvocation = JsonSerializer.CreateDefault(new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
                        dpContextInvocation.Serialize(writer, this.GetDpContextInvocation());

                        writer.Write(")).Initialize();");
                        writer.WriteLine("});");
                        writer.WriteLine("/*-->*/</script>");
                    });

            this.FauxMasterPage.Render(
                writer,
                new
                {
                    title = this.Title,
                    headHtmlWriter = renderHead,
                    contentHtmlWriter = renderMainContent,
                    applicationName = PrivobexLib.ApplicationName,
                    version = PrivobexLib.ApplicationVersion.ToString(3) + " (Build " + PrivobexLib.ApplicationVersion.Revision + ")",
                    year = DateTime.UtcNow.Year,
                    notificationBar = this.GetNotificationBar(),
                    navBar = this.GetNavigationBar(),
                },
                this.GetAdditionalFauxMasterPageReplacements());
        }

        protected virtual StylesheetResource GetStylesheetResource()
        {
            return new StylesheetResource(this.GetBaseResourcePath().ToLower() + ".css");
        }
        protected virtual JavascriptResource GetJavascriptResource()
        {
            return new JavascriptResource(this.GetBaseResourcePath().ToLower() + ".js");
        }
        protected virtual object GetAdditionalFauxMasterPageReplacements()
        {
            return null;
        }
        protected virtual void RenderAdditionalHeadContent(SlimHtmlTextWriter writer)
        {
        }

        /// <summary>
        /// This is serialized as the DpContext constructor argument. Data is a fresh
        /// CreateInitialData result, and the computeds and validators come from the TDataOut model
        /// metadata.
        /// </summary>
        protected virtual DpContextInvocation GetDpContextInvocation()
        {
            var modelInfo = DpModelInfo.Get(typeof(TDataOut));
            return new DpContextInvocation
            {
                Binder = this.GetType().Name,
                Computeds = modelInfo.Computeds,
                Data = this.CreateInitialData(),
                PostUrl = this.PostUrl,
                RefreshInterval = this.RefreshInterval,
                RootElementId = "dp-root",
                Validators = modelInfo.Validators
            };
        }
        /// <summary>
        /// The redirect becomes a quoted JavaScript string or the bare literal null, args are
        /// written as JSON, and refresh is written as a bare true or false.
        /// </summary>
        protected virtual void RenderCloseWindow(SlimHtmlTextWriter writer, CloseModalOptions options)
        {
            FauxMasterPages.CloseModalPage.Render(
                writer,
                new
                {
                    redirectUrl = new LiteralHtml(!string.IsNullOrEmpty(options.RedirectParentUrl) ? HttpUtility.JavaScriptStringEncode(options.RedirectParentUrl, true) : "null"),
                    refresh = options.TriggerRefresh ? "true" : "false",
                    args = new LiteralHtml(Util.JavaScript.ToJson(options.CloseModalArgs))
                }
            );

        }

        /// <summary>
        /// Explicit interface members forward to the protected virtuals, so callers that use the
        /// interface reach the overrides.
        /// </summary>
        ISimpleControl IDpContextHost<TDataIn, TDataOut>.CreateMainContentControl()
        {
            return this.CreateMainContentControl();
        }
        DpContextInvocation IDpContextHost<TDataIn, TDataOut>.GetDpContextInvocation()
        {
            return this.GetDpContextInvocation();
        }
    }
}
