using System.Security.Principal;
using Privobex.Web.Controls;

namespace System.Web.UI;

/// <summary>
/// A Web Forms page: ProcessRequest runs Init, the post data, Load and PreRender over the control
/// tree and then renders the page into the response.
/// </summary>
public class Page : Control, IHttpHandler
{
    private HttpContext requestContext;

    public string Title { get; set; }
    public IPrincipal User => this.Context?.User;
    public ClientScriptManager ClientScript { get; } = new();
    public bool IsPostBack => string.Equals(this.Context?.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);

    internal HttpContext RequestContext => this.requestContext;

    bool IHttpHandler.IsReusable => false;

    public virtual ISimpleControl GetNavigationBar() => null;
    public virtual ISimpleControl GetNotificationBar() => null;

    public virtual void ProcessRequest(HttpContext context)
    {
        this.requestContext = context;

        this.InitRecursive();
        var changed = this.IsPostBack ? this.LoadPostData(this) : null;
        this.LoadRecursive();
        if (changed != null)
        {
            foreach (var handler in changed)
                handler.RaisePostDataChangedEvent();
        }

        this.PreRenderRecursive();

        context.Response.ContentType = "text/html";
        using var writer = new HtmlTextWriter(context.Response.Output);
        this.RenderControl(writer);
    }

    private Collections.Generic.List<IPostBackDataHandler> LoadPostData(Control control, Collections.Generic.List<IPostBackDataHandler> changed = null)
    {
        changed ??= [];
        if (control is IPostBackDataHandler handler && control.UniqueID != null && handler.LoadPostData(control.UniqueID, this.Context.Request.Form))
            changed.Add(handler);

        if (control.HasControls())
        {
            foreach (var child in control.Controls)
                this.LoadPostData(child, changed);
        }

        return changed;
    }
}
