/*
 * Serves /api/soap by asking ASP.NET's WebServiceHandlerFactory for a SOAP handler bound to a
 * service type and running that handler on each request. The factory's non-public CoreGetHandler
 * method is reached through reflection. The parameterless constructor gets the service type from
 * SoapServiceGenerator.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.SessionState;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Otter.Extensibility.Escaping;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    [RegexUrl("/api/soap", ".*")]
    internal sealed class SoapServiceHandler : IHttpHandler
    {
        private Type serviceType;

        public SoapServiceHandler(Type serviceType)
        {
            this.serviceType = serviceType;
        }
        public SoapServiceHandler()
            : this(SoapServiceGenerator.GetWebServiceType())
        {
        }

        bool IHttpHandler.IsReusable => true;

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var handler = CoreGetHandler(this.serviceType, context, context.Request, context.Response);

            try
            {
                handler.ProcessRequest(context);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The method is looked up by name and non-public instance binding on every call, and a new
        /// factory is created each time.
        /// </summary>
        private static IHttpHandler CoreGetHandler(Type type, HttpContext context, HttpRequest request, HttpResponse response)
        {
            return (IHttpHandler)typeof(WebServiceHandlerFactory)
                .GetMethod("CoreGetHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new WebServiceHandlerFactory(), new object[] { type, context, request, response });
        }
    }
}
