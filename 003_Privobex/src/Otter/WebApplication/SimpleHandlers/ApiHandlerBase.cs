/*
 * Shared base for async API handlers: it turns exceptions into plain-text error responses. A
 * HandlerException sends its own status code and message; any other exception sends 500 and is
 * written to the log. A ThreadAbortException is rethrown without change. Helper methods reject
 * requests whose HTTP method is not one of the allowed ones.
 */
using System;
using System.Net;
using System.Threading;
using System.Web;
using Privobex.Otter.Data;
using Privobex.Serialization;
using Privobex.Diagnostics;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.WebApplication.SimpleHandlers.Api;
using Privobex.Otter.Web.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.IO.Compression;
using Privobex.IO;
using static Privobex.PrivobexLib;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.SimpleHandlers
{
    internal abstract class ApiHandlerBase : HttpTaskAsyncHandler
    {
        protected abstract Task ProcessRequestInternalAsync(HttpContext context);

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            try
            {
                await ProcessRequestInternalAsync(context);
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that the ASP.NET abort mechanism, as used by Response.End, is not
                // turned into an error response.
                throw;
            }
            catch (HandlerException ex)
            {
                WriteError(context, ex.StatusCode, ex.Message);
            }
            catch (Exception ex)
            {
                WriteError(context, 500, ex.Message);
                // Only unexpected exceptions are written to the log; a HandlerException is treated
                // as an expected result.
                Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.RawUrl, null, ex.ToString());
            }
        }
        protected static void EnsureMethod(HttpContext context, string method)
        {
            // The comparison is ordinal and case-sensitive, so "get" does not match "GET".
            if (context.Request.HttpMethod != method)
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, $"Only {method} is supported for this URL.");
        }
        protected static void EnsureMethod(HttpContext context, string method1, string method2)
        {
            if (context.Request.HttpMethod != method1 && context.Request.HttpMethod != method2)
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, $"Only {method1} or {method2} is supported for this URL.");
        }
        protected static void EnsureMethod(HttpContext context, string method1, string method2, string method3)
        {
            if (context.Request.HttpMethod != method1 && context.Request.HttpMethod != method2 && context.Request.HttpMethod != method3)
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, $"Only {method1}, {method2}, or {method3} is supported for this URL.");
        }
        protected static void WriteError(HttpContext context, int statusCode, string message)
        {
            // Clears buffered content first, so that partial output is not mixed into the error
            // text.
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }
    }
    internal sealed class HandlerException : Exception
    {
        /// <summary>
        /// The enum is converted to its numeric code; for example, NotFound becomes 404.
        /// </summary>
        public HandlerException(HttpStatusCode statusCode, string message) : this((int)statusCode, message)
        {
        }
        public HandlerException(int statusCode, string message) : base(message)
        {
            this.StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
