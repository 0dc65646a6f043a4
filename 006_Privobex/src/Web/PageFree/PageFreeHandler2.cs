using System;
using System.Collections.Generic;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Routes requests by exact path (case-insensitive, a trailing slash ignored) and then through
/// the conditional routes in order.
/// </summary>
public abstract class PageFreeHandler2 : Handler
{
    private readonly Lazy<Dictionary<string, HandlerFactory>> simpleHandlers;
    private readonly Lazy<HandlerFactory[]> conditionalUrls;

    protected PageFreeHandler2()
    {
        // Built on first use, with case-insensitive keys whatever comparer GetSimpleHandlers used.
        this.simpleHandlers = new(() => new Dictionary<string, HandlerFactory>(this.GetSimpleHandlers(), StringComparer.OrdinalIgnoreCase));
        this.conditionalUrls = new(this.GetConditionalUrls);
    }

    protected abstract Dictionary<string, HandlerFactory> GetSimpleHandlers();
    protected abstract HandlerFactory[] GetConditionalUrls();

    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        // "/" stays as it is, while "/a/" and "/a//" become "/a". Keys therefore need no trailing
        // slash.
        var url = args.Url.Length > 1 ? args.Url.TrimEnd('/') : args.Url;
        if (this.simpleHandlers.Value.TryGetValue(url, out var factory))
            return factory.CreateHandler(args);

        // Order matters: the first conditional route that returns a handler wins.
        foreach (var conditional in this.conditionalUrls.Value)
        {
            var handler = conditional.CreateHandler(args);
            if (handler != null)
                return handler;
        }

        return null;
    }
}
