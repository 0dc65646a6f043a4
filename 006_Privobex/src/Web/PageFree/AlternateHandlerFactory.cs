using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Redirects to another URL, with the request's query string when copyQueryString is set.
/// </summary>
public sealed class AlternateHandlerFactory : HandlerFactory
{
    private readonly string url;
    private readonly RedirectType redirectType;
    private readonly bool copyQueryString;

    public AlternateHandlerFactory(string url, RedirectType redirectType, bool copyQueryString)
    {
        this.url = url;
        this.redirectType = redirectType;
        this.copyQueryString = copyQueryString;
    }

    public override IHttpAsyncHandler CreateHandler(GetHandlerParams args)
    {
        var target = this.url;
        if (this.copyQueryString)
            target += args.Context.NativeContext.Request.QueryString.Value;

        // RedirectType values are the status codes, so the cast gives 301, 302 or 307.
        return new RedirectHandler(target, (int)this.redirectType);
    }
}
