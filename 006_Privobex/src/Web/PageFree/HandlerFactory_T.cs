using System;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates a new T for each request; T may have required members that the query string binds later.
/// </summary>
public sealed class HandlerFactory<T> : HandlerFactory where T : IHttpAsyncHandler
{
    public override IHttpAsyncHandler CreateHandler(GetHandlerParams args) => Activator.CreateInstance<T>();
}
