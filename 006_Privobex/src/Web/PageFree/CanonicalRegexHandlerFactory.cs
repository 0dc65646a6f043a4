using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates a T from each request path that T's UrlRegex matches.
/// </summary>
public sealed class CanonicalRegexHandlerFactory<T> : HandlerFactory where T : IPageFreeRegexHandler
{
    public override IHttpAsyncHandler CreateHandler(GetHandlerParams args)
    {
        var match = T.UrlRegex().Match(args.Url);
        return match.Success ? T.Create(match) : null;
    }
}
