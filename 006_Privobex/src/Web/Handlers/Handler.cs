namespace Privobex.Web.Handlers;

/// <summary>
/// Maps requests to handlers: returns the handler for a request it serves, otherwise null.
/// </summary>
public abstract class Handler
{
    public abstract IHttpAsyncHandler GetHttpHandler(GetHandlerParams args);
}
