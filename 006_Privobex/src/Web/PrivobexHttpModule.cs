using System;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Privobex.Diagnostics;
using Privobex.Web.Handlers;
using Privobex.Web.Security;
using NativeHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace Privobex.Web;

/// <summary>
/// Runs each request through the events of an application, in this order: BeginFirstRequest
/// (once), BeginRequest, handler mapping, AuthenticateRequest, AuthorizeRequest,
/// PostMapRequestHandler, the handler, then EndRequest; an exception goes to Error.
/// </summary>
public abstract class PrivobexHttpModule : IAhWebModule
{
    private readonly SemaphoreSlim firstRequestLock = new(1, 1);
    private volatile bool firstRequestDone;

    protected virtual bool IntegratedAuthenticationEnabled => false;

    async Task IAhWebModule.ProcessRequestAsync(NativeHttpContext nativeContext)
    {
        var context = new System.Web.HttpContext(nativeContext);
        // Set for this request only and cleared in finally, so no later work on this flow sees a
        // finished request.
        AhHttpContext.Current = context;
        var app = new AhHttpApplication(context);
        try
        {
            if (nativeContext.Request.HasFormContentType)
            {
                // Buffering lets later code read the body again after the form has been parsed.
                nativeContext.Request.EnableBuffering();
                // The form is read here, asynchronously, so later code can use Request.Form
                // without blocking on the body.
                await nativeContext.Request.ReadFormAsync(nativeContext.RequestAborted);
            }

            try
            {
                // The first-request hook completes before any request's BeginRequest continues.
                await this.EnsureFirstRequestAsync(app);
                await this.BeginRequestAsync(app);
                // The handler is mapped before authentication, so AuthenticateRequest and the
                // later steps can inspect context.Handler.
                context.Handler = DynamicHttpHandling.GetHandler(context);
                // A redirect or a 401 set by any step skips the remaining steps and the handler,
                // but EndRequest still runs.
                if (!IsEnded(context))
                    await this.AuthenticateRequestAsync(app);
                if (!IsEnded(context))
                    await this.AuthorizeRequestAsync(app);
                if (!IsEnded(context))
                    await this.PostMapRequestHandlerAsync(app);
                if (!IsEnded(context))
                {
                    // The 404 is raised only when no step ended the request, so a step may answer
                    // an unmapped path itself.
                    if (context.Handler == null)
                        throw new HttpException(404, "There is no page or resource at " + context.Request.Path);

                    await context.Handler.ProcessRequestAsync(context);
                }
            }
            catch (Exception ex) when (!nativeContext.RequestAborted.IsCancellationRequested)
            {
                // Handlers invoked through reflection wrap their exception, so the inner one is
                // reported.
                context.Error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                await this.ErrorAsync(app);
                // ErrorAsync can clear context.Error to show it has written the response itself.
                if (context.Error != null)
                {
                    // Only errors without an HTTP code, or with a code of 500 or above, are
                    // logged; a 404 is not.
                    if ((context.Error as HttpException)?.HttpCode is null or >= 500)
                        Logger.Error("Unhandled error in the web application: " + context.Error);
                    // Clearing drops whatever was written before the error.
                    context.Response.Clear();
                    WriteTextException(context.Response, context.Error);
                }
            }

            await this.EndRequestAsync(app);
            await context.Response.FlushAsync();
        }
        finally
        {
            AhHttpContext.Current = null;
        }
    }

    protected virtual Task BeginFirstRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task BeginRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task EndRequestAsync(AhHttpApplication app) => Task.CompletedTask;

    /// <summary>
    /// Signs the user in from the forms cookie or, when enabled, from the integrated logon.
    /// </summary>
    protected virtual Task AuthenticateRequestAsync(AhHttpApplication app)
    {
        // The integrated logon is consulted only when the forms cookie gives no user.
        if (!AttemptFormsAuthentication(app.Context) && this.IntegratedAuthenticationEnabled)
        {
            var userName = this.GetIntegratedAuthenticationUserName(app, app.Context.Items["ORIGINAL_LOGON_USER"]?.ToString());
            if (userName != null)
                app.Context.User = MakePrincipal(userName);
        }

        return Task.CompletedTask;
    }
    protected virtual Task AuthorizeRequestAsync(AhHttpApplication app) => Task.CompletedTask;
    protected virtual Task PostMapRequestHandlerAsync(AhHttpApplication app) => Task.CompletedTask;

    /// <summary>
    /// Handles app.Context.Error; an error left set afterwards is answered as plain text.
    /// </summary>
    protected virtual Task ErrorAsync(AhHttpApplication app) => Task.CompletedTask;

    protected virtual string GetIntegratedAuthenticationUserName(AhHttpApplication app, string logonUser) => string.IsNullOrEmpty(logonUser) ? null : logonUser;

    /// <summary>
    /// The identity's authentication type is "Forms" for integrated logons too.
    /// </summary>
    protected static IPrincipal MakePrincipal(string userName) => new GenericPrincipal(new GenericIdentity(userName, "Forms"), []);

    /// <summary>
    /// Sets the context's user from a valid forms-authentication cookie, if there is one.
    /// </summary>
    protected static bool AttemptFormsAuthentication(AhHttpContext context)
    {
        var userName = AhAuthentication.GetUserName(context);
        if (userName == null)
            return false;

        context.User = MakePrincipal(userName);
        return true;
    }

    protected static bool ShouldWriteExceptionAsText(IHttpAsyncHandler handler)
    {
        if (handler == null)
            return false;

        return handler.GetType().IsDefined(typeof(WriteExceptionsAsTextAttribute), true)
            || (handler as IDelegatingHttpHandler)?.Method?.IsDefined(typeof(WriteExceptionsAsTextAttribute)) == true;
    }

    protected static void WriteTextException(AhHttpResponse response, Exception ex)
    {
        response.StatusCode = (ex as HttpException)?.HttpCode ?? 500;
        response.ContentType = "text/plain; charset=utf-8";
        response.Write(ex.Message);
    }

    private static bool IsEnded(AhHttpContext context) => context.Response.IsRequestBeingRedirected || context.Response.StatusCode == 401;

    private async Task EnsureFirstRequestAsync(AhHttpApplication app)
    {
        // This is read without the lock and set only after the hook has finished. If the hook
        // throws, the next request runs it again.
        if (this.firstRequestDone)
            return;

        await this.firstRequestLock.WaitAsync();
        try
        {
            if (!this.firstRequestDone)
            {
                await this.BeginFirstRequestAsync(app);
                this.firstRequestDone = true;
            }
        }
        finally
        {
            this.firstRequestLock.Release();
        }
    }
}
