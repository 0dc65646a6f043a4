using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using Privobex.Diagnostics;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ToPrivobexLib;
using Privobex.Web.HttpArgs;

namespace Privobex.Web.PageFree;

/// <summary>
/// The request side of a simple page: it initializes the page (asynchronously when served through
/// IHttpAsyncHandler), includes the framework's resources and renders the page, its close-modal
/// page or the part asked for by a partial render.
/// </summary>
public abstract partial class SimplePageBase : IHttpAsyncHandler, IClientResourceHost
{
    /// <summary>
    /// Kept so that Initialize, called right after ProcessRequestAsync awaits it, finds the
    /// finished task and does not start InitializeAsync a second time.
    /// </summary>
    private Task initialization;

    public bool IsModal => this.GetType().IsDefined(typeof(ModalPageAttribute), true);
    /// <summary>
    /// A partial render or a callback is never a postback, even when its method is POST.
    /// </summary>
    public bool IsPostBack => string.Equals(this.Context?.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) && !this.IsPartialRender() && !this.IsCallback();
    public virtual bool IsDarkModeEnabled => false;

    protected virtual string PageLanguage => "en";
    public ClientResourceManager ClientResourceManager => (ClientResourceManager)this.ctlClientResourceManager;
    protected virtual FauxMasterPage FauxMasterPage => this.IsModal ? FauxMasterPages.ModalPage : FauxMasterPages.NonModalPage;

    public virtual ISimpleControl GetNavigationBar() => null;
    public virtual ISimpleControl GetNotificationBar() => null;
    public virtual ISimpleControl GetCurrentUserControl() => null;

    public virtual async Task ProcessRequestAsync(AhHttpContext context)
    {
        var httpContext = (HttpContext)context;
        this.Context = httpContext;
        HttpArgumentProvider.InitializeArguments(this, httpContext);
        // The task is stored before it is awaited, so the call to Initialize below only observes
        // the completed run.
        this.initialization = this.InitializeAsync();
        await this.initialization;
        this.Initialize();
        await this.ProcessInitializedRequestAsync();
    }

    public bool IsPartialRender() => !string.IsNullOrEmpty(this.Context?.Request.Headers["ah-partialrender"]);
    /// <summary>
    /// A callback is a request that a control's script makes back to the page: the "ah-callback"
    /// header names the control's client ID and "ah-callback-event" the event, and the posted
    /// "ah-callback-argument" field carries the argument.
    /// </summary>
    public bool IsCallback() => !string.IsNullOrEmpty(this.Context?.Request.Headers["ah-callback"]);

    public void IncludeClientResource(string path)
    {
        // A path counts as a stylesheet when it ends in ".css" or has ".css?" in it. For example,
        // "site.css?v=3" is a stylesheet, and "site.cssx" is taken as a script.
        this.IncludeClientResource(path.EndsWith(".css", StringComparison.OrdinalIgnoreCase) || path.Contains(".css?", StringComparison.OrdinalIgnoreCase) ? new StylesheetResource(path) : new JavascriptResource(path));
    }
    public void IncludeClientResources(params IClientResource[] resources)
    {
        foreach (var resource in resources)
            this.IncludeClientResource(resource);
    }

    public void CloseModalWindow() => this.CloseModalWindow(false, null, null);
    public void CloseModalWindow(bool forceRefresh) => this.CloseModalWindow(forceRefresh, null, null);
    public void CloseModalWindow(string redirectParentUrl) => this.CloseModalWindow(false, redirectParentUrl, null);
    /// <summary>
    /// This only records the options. On the next Render, the close-window output replaces the
    /// page.
    /// </summary>
    public void CloseModalWindow(bool triggerRefresh, string redirectParentUrl, object closeModalArgs)
    {
        this.CloseModalOptions = new CloseModalOptions
        {
            TriggerRefresh = triggerRefresh,
            RedirectParentUrl = redirectParentUrl,
            CloseModalArgs = closeModalArgs
        };
    }

    public void RedirectAndCompleteRequest(string url) => this.Context.Response.RedirectAndCompleteRequest(url);

    protected void LogError(Exception ex) => Logger.Log(MessageLevel.Error, ex.Message, this.GetType().Name, ex.ToString(), ex);
    protected void LogError(string message) => Logger.Log(MessageLevel.Error, message, this.GetType().Name);

    /// <summary>
    /// Runs the page's initialization once; a page served asynchronously has already done so.
    /// </summary>
    protected virtual void Initialize() => (this.initialization ??= this.InitializeAsync()).GetAwaiter().GetResult();
    protected virtual Task InitializeAsync()
    {
        this.initialized = true;
        return Task.CompletedTask;
    }

    protected virtual void IncludePageClientResources()
    {
        this.IncludeClientResources(PrivobexLibWebCR.jquery, PrivobexLibWebCR.jqui, PrivobexLibWebCR.PrivobexLibWebSimplePage);
        if (this.IsModal)
        {
            this.IncludeClientResources(PrivobexLibWebCR.ModalStyle, PrivobexLibWebCR.inedojq_initmodal);
            // The script runs inside a jQuery ready handler, so jquery must be included before it,
            // as done above.
            this.ctlAdditionalHeadContent.Controls.Add(new LiteralControl(this.GetInitModalScript()));
        }
        else
        {
            this.IncludeClientResource(PrivobexLibWebCR.NonmodalStyle);
        }

        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(this.IsModal ? PrivobexLibWebCR.Modal_DarkModeStyle : PrivobexLibWebCR.DarkModeStyle);

        this.AddSideBySideResources();
    }

    /// <summary>
    /// Includes the stylesheets and scripts kept beside the page's source file.
    /// </summary>
    protected virtual void AddSideBySideResources()
    {
    }

    protected StylesheetResource GetSideBySideStyleSheetResource() => new(PrivobexPageExtensions.GetSideBySidePath(this.GetType()) + ".css");
    protected JavascriptResource GetSideBySideJavascriptResource() => new(PrivobexPageExtensions.GetSideBySidePath(this.GetType()) + ".js");
    protected StylesheetResource GetSideBySideDarkModeStyleSheetResource() => new(PrivobexPageExtensions.GetSideBySidePath(this.GetType()) + ".darkmode.css");

    protected virtual string GetProductVersionText() => this.GetType().Assembly.GetName().Version?.ToString();

    protected virtual void Render(HtmlTextWriter writer)
    {
        // Closing the modal takes precedence: once CloseModalWindow has been called, neither a
        // partial nor a full render writes any page content.
        if (this.CloseModalOptions != null)
        {
            this.RenderCloseWindow(writer, this.CloseModalOptions);
        }
        else if (this.IsPartialRender())
        {
            this.PartialRender((SlimHtmlTextWriter)writer, this.Context.Request.Headers["ah-partialrender"]);
        }
        else
        {
            // Only non-modal pages get the bars and the version line.
            if (!this.IsModal)
                this.AddPageFrame();
            this.FullRender(writer);
        }
    }

    protected virtual void PartialRender(SlimHtmlTextWriter writer, string data) => this.PartialRender(writer as HtmlTextWriter ?? new HtmlTextWriter(writer), data);

    /// <summary>
    /// Lets the post processors read the posted form, then has the control that the callback names
    /// answer it.
    /// </summary>
    private async Task ProcessCallbackAsync()
    {
        var request = this.Context.Request;
        // The tree is listed once and used for both passes. Post processors read the form before
        // the handler runs, so the handler sees the state they set.
        var nodes = ControlTree.Descendants(this.MainContent).ToList();
        foreach (var processor in nodes.OfType<ISimplePostProcessor>())
            processor.ProcessPost(request.Form);

        var id = request.Headers["ah-callback"];
        // Handlers are matched by ClientID, so a handler that is not a Control never matches. No
        // match is answered with 404.
        var handler = nodes.OfType<ISimpleCallbackHandler>().FirstOrDefault(h => (h as Control)?.ClientID == id)
            ?? throw new HttpException(404, "No control answers callbacks under the ID " + id + ".");
        await handler.ProcessRequestAsync(this.Context, request.Headers["ah-callback-event"], request.Form["ah-callback-argument"]);
    }

    /// <summary>
    /// Puts the navigation bar, the notification bar and the current user's control above the
    /// content and the product version below it.
    /// </summary>
    private void AddPageFrame()
    {
        // The index advances only for bars that exist, so they keep their order at the top.
        // Without a notification bar, the user control goes to index 1.
        int index = 0;
        foreach (var control in new[] { this.GetNavigationBar(), this.GetNotificationBar(), this.GetCurrentUserControl() })
        {
            if (control != null)
            {
                (control as Element)?.SetClientResources(this);
                this.MainContent.AddAt(index++, new LiteralControl(ToHtml(control)));
            }
        }

        var version = this.GetProductVersionText();
        if (!string.IsNullOrEmpty(version))
            this.MainContent.Add(new LiteralControl("<div class=\"product-version\">" + HttpUtility.HtmlEncode(version) + "</div>"));
    }

    private string GetInitModalScript()
    {
        using var sw = new StringWriter();
        sw.Write("<script type=\"text/javascript\">$(function(){");
        this.WriteInitModal(new HtmlTextWriter(sw));
        sw.Write("});</script>");
        return sw.ToString();
    }

    private static string ToHtml(ISimpleControl control)
    {
        using var sw = new StringWriter();
        // The writer's using block ends before ToString, so anything it buffered reaches sw first.
        using (var writer = new HtmlTextWriter(sw))
            control.WriteHtml(writer);
        return sw.ToString();
    }
}
