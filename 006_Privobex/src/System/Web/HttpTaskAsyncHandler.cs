using System.Threading.Tasks;
using Privobex.Web;

namespace System.Web;

/// <summary>
/// Base of handlers written as one asynchronous method.
/// </summary>
public abstract class HttpTaskAsyncHandler : IHttpAsyncHandler, IHttpHandler
{
    public virtual bool IsReusable => false;

    public abstract Task ProcessRequestAsync(HttpContext context);

    Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context) => this.ProcessRequestAsync((HttpContext)context);
    void IHttpHandler.ProcessRequest(HttpContext context) => this.ProcessRequestAsync(context).GetAwaiter().GetResult();
}
