using System;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Handlers;

/// <summary>
/// Base of asynchronous handlers: a subclass overrides ProcessRequestAsync with either context
/// type; an exception goes to ProcessErrorAsync, which by default lets the module handle it.
/// </summary>
public abstract class SimpleAsyncHandler : IHttpAsyncHandler
{
    protected virtual string ResponseContentType => "text/html";

    async Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        if (this.ResponseContentType != null)
            context.Response.ContentType = this.ResponseContentType;

        try
        {
            await this.ProcessRequestAsync((HttpContext)context);
        }
        catch (Exception ex)
        {
            await this.ProcessErrorAsync(context, ex);
        }
    }

    protected virtual Task ProcessRequestAsync(HttpContext context) => this.ProcessRequestAsync((AhHttpContext)context);
    protected virtual Task ProcessRequestAsync(AhHttpContext context) => throw new NotImplementedException(this.GetType().FullName + " does not override ProcessRequestAsync.");

    protected virtual Task ProcessErrorAsync(AhHttpContext context, Exception ex) => Task.FromException(ex);
}
