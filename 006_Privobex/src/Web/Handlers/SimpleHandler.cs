using System;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Handlers;

/// <summary>
/// Base of synchronous handlers: a subclass overrides ProcessRequest with either context type;
/// an exception goes to ProcessError, which by default lets the module handle it.
/// </summary>
public abstract class SimpleHandler : IHttpAsyncHandler, IHttpHandler
{
    protected virtual bool IsReusable => false;
    protected virtual string ResponseContentType => "text/html";
    protected virtual Encoding ResponseContentEncoding => null;

    bool IHttpHandler.IsReusable => this.IsReusable;

    Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
    {
        ((IHttpHandler)this).ProcessRequest((HttpContext)context);
        return Task.CompletedTask;
    }

    void IHttpHandler.ProcessRequest(HttpContext context)
    {
        if (this.ResponseContentType != null)
        {
            var encoding = this.ResponseContentEncoding;
            context.Response.ContentType = encoding == null ? this.ResponseContentType : this.ResponseContentType + "; charset=" + encoding.WebName;
        }

        try
        {
            this.ProcessRequest(context);
        }
        catch (Exception ex)
        {
            this.ProcessError(context, ex);
        }
        finally
        {
            this.ReleaseHandler(this);
        }
    }

    protected virtual void ProcessRequest(HttpContext context) => this.ProcessRequest((AhHttpContext)context);
    protected virtual void ProcessRequest(AhHttpContext context) => throw new NotImplementedException(this.GetType().FullName + " does not override ProcessRequest.");

    /// <summary>
    /// Called when the handler is done with; a reusable handler may reset itself here.
    /// </summary>
    protected virtual void ReleaseHandler(IHttpHandler handler)
    {
    }

    protected virtual void ProcessError(HttpContext context, Exception ex) => ExceptionDispatchInfo.Throw(ex);
}
