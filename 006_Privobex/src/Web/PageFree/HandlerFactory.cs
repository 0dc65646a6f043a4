using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates the handler of a route; returns null when a conditional route does not match.
/// </summary>
public abstract class HandlerFactory
{
    public abstract IHttpAsyncHandler CreateHandler(GetHandlerParams args);
}
