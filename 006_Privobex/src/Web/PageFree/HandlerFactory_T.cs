using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates a new T for each request.
/// </summary>
public sealed class HandlerFactory<T> : HandlerFactory where T : IHttpAsyncHandler, new()
{
    public override IHttpAsyncHandler CreateHandler(GetHandlerParams args) => new T();
}
