/*
 * Permanently redirects a URL under /resources/mapped/ to its remainder, keeping the leading
 * slash: /resources/mapped/css/a.css goes to /css/a.css. Other URLs return null.
 */
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers;

internal sealed class MappedResourceHandler : Handler
{
    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        if(args.Url.StartsWith("/resources/mapped/", StringComparison.OrdinalIgnoreCase))
        {
            return new RedirectHandler(args.Url[((("/resources/mapped/").Length - 1))..], permanent: true, relative: true).GetHttpHandler(args);
        }

        return null;
    }
}
