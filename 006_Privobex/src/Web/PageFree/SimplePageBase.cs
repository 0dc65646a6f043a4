/*
 * Runs a page as a plain HTTP handler without the Web Forms page life cycle. For each request it
 * binds arguments, initializes, walks the control tree to give IDs and post keys and load posted
 * values, and then handles a callback or a postback. A postback first checks a token derived from
 * the forms cookie. It then runs post processors, validators and listeners, and finally
 * ProcessValidPost, but only when every validation passed. Pages with any post control are
 * rendered inside a POST form carrying that token. Rendering goes through a faux master page after
 * controls are pre-rendered and their client resources collected. The `formRequired` and
 * `validationResults` fields are set during the request and read later in it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.ToPrivobexLib;
using Privobex.Web.HttpArgs;

namespace Privobex.Web.PageFree
{
    [UndisclosedAttribute]
    public abstract partial class SimplePageBase : IHttpHandler, IPrivobexPageEx
    {
        private SimpleControlCollection ctlAdditionalHeadContent = new SimpleControlCollection() { IsIdRequired = false };
        private SimpleControlCollection ctlHeadContent;
        private IClientResourceManager ctlClientResourceManager = new ClientResourceManager();
        private SimpleControlCollection ctlMainContent = new SimpleControlCollection() { IsIdRequired = false };

        private List<ValidationResults> validationResults;

        private bool initialized;
        private bool formRequired = false;

        public SimplePageBase()
        {
            this.Title = this.GetType().GetCustomAttribute<PageTitleAttribute>()?.Title;

            // Head content is the resource manager's output together with the additional head
            // container. Both content containers point back to this page.
            this.ctlHeadContent = new SimpleControlCollection(
                this.ctlClientResourceManager,
                this.ctlAdditionalHeadContent
            );
            this.ctlMainContent.Page = this;
            this.ctlAdditionalHeadContent.Page = this;
        }

        /// <summary>
        /// Not reusable, so each request uses a fresh instance and the per-request fields start
        /// clean.
        /// </summary>
        bool IHttpHandler.IsReusable => false;

        public string Title { get; set; }
        public ControlCollection HeadContent => this.ctlAdditionalHeadContent.Controls;
        public ControlCollection MainContent => this.ctlMainContent.Controls;

        public HttpContext Context { get; private set; }

        public CloseModalOptions CloseModalOptions { get; set; }

        /// <summary>
        /// Empty until a postback has run its validators. The read-only wrapper keeps callers from
        /// adding results.
        /// </summary>
        public IEnumerable<ValidationResults> ValidationResults => this.validationResults?.AsReadOnly() ?? Enumerable.Empty<ValidationResults>();
        /// <summary>
        /// True when no results exist, so a GET or a postback without validators counts as valid.
        /// </summary>
        public bool IsValid => this.ValidationResults.All(v => v.IsValid);

        /// <summary>
        /// A SHA-256 hash of the forms cookie, so that the page never carries the cookie itself.
        /// The page falls back to a fixed placeholder when there is no forms cookie. The hidden
        /// field and the postback check then compare the same string.
        /// </summary>
        private string FormAuthToken => this.Context?.Request.Cookies[FormsAuthentication.FormsCookieName]?.Value is { } cookie ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cookie))) : "uninclused";
        /// <summary>
        /// One template shared by all pages, loaded from a resource in PrivobexPageBase's assembly.
        /// PublicationOnly lets racing threads each load it, and the first stored value is kept.
        /// </summary>
        internal static readonly Lazy<FauxMasterPage> CloseModalFauxMasterPage = new Lazy<FauxMasterPage>(
            () => FauxMasterPage.LoadResource(typeof(PrivobexPageBase).Assembly, "CloseModalPage.html"),
            LazyThreadSafetyMode.PublicationOnly
        );

        /// <summary>
        /// Gets Base Help URL
        /// </summary>
        public virtual string GetHelpUrl()
        {
            return null;
        }

        public void IncludeClientResource(IClientResource script)
        {
            ((IClientResourceHost)this.ctlClientResourceManager).IncludeClientResource(script);
        }

        void IHttpHandler.ProcessRequest(HttpContext context) => this.ProcessRequest(context);
        /// <summary>
        /// The order matters: Context must be set before arguments are bound, and Initialize must
        /// run before processing.
        /// </summary>
        protected virtual void ProcessRequest(HttpContext context)
        {
            this.Context = context;

            // Binds request arguments onto this page's members from the current context.
            HttpArgumentProvider.InitializeArguments(this, this.Context);

            // Initialize is expected to set `initialized`. If it does not,
            // ProcessInitializedRequestAsync throws.
            this.Initialize();
            // Blocks the request thread until the async pipeline finishes, because
            // IHttpHandler.ProcessRequest is synchronous.
            this.ProcessInitializedRequestAsync().GetAwaiter().GetResult();
        }

        private async Task ProcessInitializedRequestAsync()
        {
            var context = this.Context;

            if (!this.initialized)
                throw new InvalidOperationException("DpPageBase was not initialized; when overriding Initialize(), make sure to call base.Initialize()");
            // A redirect issued while binding or initializing ends the request here, before any
            // controls run.
            if (this.Context.Response.IsRequestBeingRedirected)
                return;

            // Controls are initialized before posted values are loaded into them.
            await ControlTree.InitializeAsync(this.MainContent);
            // Client resources from the page itself are added before the control tree is walked.
            this.IncludePageClientResources();

            // This walk also sets formRequired, which the postback branch and FullRender depend
            // on.
            this.ProcessControlTree();
            // Callbacks are answered by ProcessCallbackAsync and skip postback handling and full
            // rendering.
            if (this.IsCallback())
            {
                await this.ProcessCallbackAsync();
                return;
            }

            // Postback handling runs only when post controls exist. The form-validation script is
            // added for every such page, whether or not the request is a postback.
            if (this.formRequired)
            {
                if (this.IsPostBack)
                {
                    await this.ProcessPostBackAsync();
                }

                this.ctlHeadContent.Controls.Add(
                    new RenderJQueryDocReadyDelegator(w => w.Write("AhValidation.InitializeForms();"))
                );
            }
            // Checked again because postback handlers may redirect.
            if (this.Context.Response.IsRequestBeingRedirected)
                return;

            await ControlTree.BeforeWriteHtmlAsync(this.MainContent);
            // Simple controls held by a container that is no control (an extension editor's form)
            // have no parent; they are run as roots of the page's content, so that their PreRender
            // includes its scripts in this page too.
            foreach (var root in ControlTree.Descendants(this.MainContent).OfType<SimplePageControl>().Where(c => c.Parent == null).Prepend(this.ctlMainContent).ToList())
            {
                root.Page = this;
                root.PreRenderRecursive();
            }
            // Resources declared by controls are merged into the page's resource manager. The
            // containers then take the resource set from this page.
            foreach (var resource in ControlTree.GetClientResources(this.MainContent))
                this.IncludeClientResource(resource);
            this.ctlMainContent.SetClientResources(this);
            this.ctlAdditionalHeadContent.SetClientResources(this);

            // Buffering lets the catch below clear partial output before rethrowing.
            context.Response.BufferOutput = true;
            context.Response.ContentType = "text/html";

            try
            {
                this.Render(new HtmlTextWriter(context.Response.Output));
            }
            catch (Exception ex)
            {
                // Discards what was rendered so far and reports the failure as an HttpException
                // that keeps the original as its inner exception.
                context.Response.Clear();
                throw new HttpException(ex.Message, ex);
            }
        }

        protected virtual void FullRender(HtmlTextWriter writer)
        {
            var content = (Element)this.ctlMainContent;

            // A page with post controls is wrapped in a POST form that carries the token derived
            // from the auth cookie as a hidden field; ProcessPostBack compares it.
            if (this.formRequired)
            {
                // Multipart encoding allows file inputs. The hidden field is named after the forms
                // cookie and holds the hash, and ProcessPostBackAsync compares against that field.
                content = new Element(
                    "form",
                    new ElementAttribute("method", "post"),
                    new ElementAttribute("enctype", "multipart/form-data"),
                    new Element(
                        "input",
                        new ElementAttribute("type", "hidden"),
                        new ElementAttribute("name", FormsAuthentication.FormsCookieName),
                        new ElementAttribute("value", this.FormAuthToken)
                    ),
                    content
                );
            }

            this.FauxMasterPage.Render(
                writer,
                new
                {
                    Title,
                    HeadContent = this.ctlHeadContent,
                    Content = content
                },
                this.GetAdditionalFauxMasterPageReplacements()
            );
        }
        protected virtual void PartialRender(HtmlTextWriter writer, string data)
        {
            if (!string.IsNullOrWhiteSpace(data))
            {
                // Searches MainContent depth-first by ID. A match that is not an ISimpleControl
                // counts as not found.
                var ctl = FindControl(this.MainContent, data) as ISimpleControl;
                if (ctl != null)
                {
                    ctl.WriteHtml(writer);
                    return;
                }
            }

            // Marks a failed partial request with status 500.
            this.Context.Response.StatusCode = 500;
            writer.Write("PartialRender has not been implemented. (Data = " + HttpUtility.HtmlEncode(data ?? "null") + ")");
        }

        protected virtual void RenderCloseWindow(HtmlTextWriter writer, CloseModalOptions options)
        {
            CloseModalFauxMasterPage.Value.Render(
                writer,
                new
                {
                    RedirectParentUrl = new LiteralControl(!string.IsNullOrEmpty(options.RedirectParentUrl) ? HttpUtility.JavaScriptStringEncode(options.RedirectParentUrl, true) : "null"),
                    TriggerRefresh = options.TriggerRefresh ? "true" : "false",
                    ModalArgs = new LiteralControl(PrivobexLib.Util.JavaScript.ToJson(options.CloseModalArgs))
                }
            );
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

        /// <summary>
        /// Pre-order, depth-first search that returns the first control whose ID equals id,
        /// checking each control before its children.
        /// </summary>
        private static Control FindControl(ControlCollection controls, string id)
        {
            foreach (var c in controls.Cast<Control>())
            {
                if (c.ID == id)
                    return c;

                var child = FindControl(c.Controls, id);
                if (child != null)
                    return child;
            }

            return null;
        }
        /// <summary>
        /// Builds a position-based name under its parent. For example, i = 2 with parent `dp0`
        /// gives `dp0_dp2` for IDs or `dp0~dp2` for keys, and `dp2` at the root.
        /// </summary>
        private static string MakeName(int i, string separator, string parent)
        {
            string name = "dp" + i.ToString();
            if (!string.IsNullOrEmpty(parent))
                name = parent + separator + name;
            return name;
        }
        private void ProcessControls(IEnumerable<object> controls, bool? idPolicy, string parentId, string parentKey, NameValueCollection postValues)
        {
            // The counter advances for every child, control or not, so generated names depend on
            // position in the tree.
            int i = 0;
            foreach (var c in controls.ToList())
            {
                string id = MakeName(i, "_", parentId);
                string key = MakeName(i, "~", parentKey);
                i++;

                // A container with a non-null IsIdRequired replaces the current policy from this
                // point in the walk. A null keeps the current one.
                idPolicy = (c as IMandatoryClientIdPolicyContainer)?.IsIdRequired ?? idPolicy;
                // Generated IDs are given only when the policy is true and no ID is set, so
                // explicit IDs are kept.
                if (idPolicy == true && c is Control control && string.IsNullOrEmpty(control.ID))
                    control.ID = id;
                else if (idPolicy == true && c is IMandatoryClientIdPolicyContainer container && string.IsNullOrEmpty(container.ID))
                    container.ID = id;

                var post = c as ISimplePostControl;
                if (post != null)
                {
                    // An explicit key is kept; otherwise the position key is used. It must match
                    // between the rendering request and the post that follows, since values are
                    // looked up by it. GetValues returns null for a key that was not posted.
                    if (string.IsNullOrEmpty(post.Key))
                        post.Key = key;
                    // On a GET, postValues is null and control values are left as they are; so are
                    // those of controls a browser does not post (disabled ones).
                    if (postValues != null && post.IsParticipatingInPost)
                        post.SetValues(postValues.GetValues(post.Key));
                    // Any post control, even on a GET, makes the page render inside the form with
                    // the token.
                    this.formRequired = true;
                }

                // Descendants inherit this element's ID, key and current policy.
                ProcessControls(ControlTree.ChildrenOf(c), idPolicy, id, key, postValues);
            }
        }
        private void ProcessControlTree()
        {
            // The root starts with no required IDs, and posted values are passed only on a
            // postback.
            this.ProcessControls(ControlTree.ChildrenOf(this.ctlMainContent), false, null, null, this.IsPostBack ? this.Context.Request.Form : null);
        }
        private async Task ProcessPostBackAsync()
        {
            var form = this.Context.Request.Form;
            // The token must match before any posted data is acted on. A mismatch throws before
            // processors or validators run.
            if (form[FormsAuthentication.FormsCookieName] != this.FormAuthToken)
                throw new InvalidOperationException($"POST validation failed with token \"{form[FormsAuthentication.FormsCookieName]}\".");

            // Post processors see the raw form first. The ToList calls take snapshots, so changes
            // to the tree during a loop do not affect that loop.
            foreach (var processor in ControlTree.Descendants(this.MainContent).OfType<ISimplePostProcessor>().ToList())
                processor.ProcessPost(form);

            this.validationResults = new List<ValidationResults>();

            // Validators run one after another, each awaited before the next starts, and the
            // results are collected in order.
            foreach (var validator in ControlTree.Descendants(this.MainContent).OfType<ISimpleValidator>().ToList())
                this.validationResults.Add(await validator.ValidateAsync());

            var postControls = ControlTree.Descendants(this.MainContent).OfType<ISimplePostControl>().ToList();
            // The trigger is the first PostBackButtonLink whose key was posted, which is the
            // submit button that was pressed. It is null when none was posted.
            var trigger = postControls.OfType<PostBackButtonLink>().FirstOrDefault(b => ((ISimplePostControl)b).Key is { } key && form[key] != null);
            foreach (var listener in ControlTree.Descendants(this.MainContent).OfType<ISimplePostListener>().ToList())
                listener.ProcessPost(this.validationResults, trigger);

            // ProcessValidPost runs only when every validation result is valid. Listeners have
            // already been notified in either case.
            if (this.IsValid)
            {
                foreach (var control in postControls)
                    control.ProcessValidPost();
            }
        }
    }
}
