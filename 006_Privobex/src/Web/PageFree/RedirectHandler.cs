using System.Threading.Tasks;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Answers with a redirect to a URL; a relative URL is under the application's base path.
/// </summary>
public sealed class RedirectHandler : Handler, IHttpAsyncHandler
{
    private readonly string url;
    private readonly int statusCode;
    private readonly bool relative;

    public RedirectHandler(string url, bool permanent = false, bool relative = false)
        : this(url, permanent ? 301 : 302)
    {
        this.relative = relative;
    }
    internal RedirectHandler(string url, int statusCode)
    {
        this.url = url;
        this.statusCode = statusCode;
    }

    /// <summary>
    /// This handler answers every request it is asked about.
    /// </summary>
    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args) => this;

    public Task ProcessRequestAsync(AhHttpContext context)
    {
        // PathBase.Add joins the paths, e.g. "/app" and "/login" give "/app/login". The url must
        // start with '/'.
        var target = this.relative ? context.NativeContext.Request.PathBase.Add(this.url).Value : this.url;
        context.Response.Redirect(target);
        // Set after Redirect, so this code replaces whatever status Redirect chose.
        context.Response.StatusCode = this.statusCode;
        return Task.CompletedTask;
    }
}
