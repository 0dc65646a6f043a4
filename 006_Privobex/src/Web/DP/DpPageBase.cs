/*
 * Non-generic base of DP pages served as HTTP handlers. It holds the request context, collects
 * client resources, and converts errors so that POST failures surface as DpException and all
 * others as plain HttpException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.PageFree;

namespace Privobex.Web.DP
{
    public abstract class DpPageBase : Handlers.SimpleHandler, IPrivobexPage, IClientResourceHost
    {
        /// <summary>
        /// Each page instance owns its own manager; IncludeClientResource forwards to it.
        /// </summary>
        internal ClientResourceManager ClientResourceManager { get; } = new ClientResourceManager();

        /// <summary>
        /// The internal constructor keeps subclasses within this assembly, such as the generic
        /// DpPageBase&lt;TDataIn, TDataOut&gt;.
        /// </summary>
        internal DpPageBase()
        {
        }
        public void IncludeClientResource(IClientResource script)
        {
            this.ClientResourceManager.IncludeClientResource(script);
        }

        public HttpContext Context { get; internal set; }
        public CloseModalOptions CloseModalOptions { get; set; }

        /// <summary>
        /// Sealed so that DP pages cannot change the handler's content type, encoding or reuse
        /// setting.
        /// </summary>
        protected sealed override string ResponseContentType => base.ResponseContentType;
        protected sealed override Encoding ResponseContentEncoding => base.ResponseContentEncoding;
        protected sealed override bool IsReusable => base.IsReusable;

        public virtual string GetHelpUrl()
        {
            return null;
        }

        protected static KeyValuePair<string, object> Arg(string name, object value) => new KeyValuePair<string, object>(name, value);

        protected sealed override void ReleaseHandler(IHttpHandler handler)
        {
            base.ReleaseHandler(handler);
        }
        /// <summary>
        /// Both branches rethrow with the original exception as the inner exception, so the error
        /// is never swallowed here.
        /// </summary>
        protected override void ProcessError(HttpContext context, Exception ex)
        {
            if (string.Equals(context.Request.RequestType, "POST", StringComparison.OrdinalIgnoreCase))
            {
                throw new DpException(ex);
            }
            else
            {
                throw new HttpException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Copies every writable, non-indexed public property of the runtime source type that the
        /// target has too.
        /// </summary>
        protected static void CopyProperties<TSource, TTarget>(TSource source, TTarget target) where TTarget : TSource
        {
            var props = source.GetType().GetProperties();

            foreach (var prop in props)
            {
                if (!prop.CanWrite || prop.GetIndexParameters().Length > 0 || !prop.DeclaringType.IsInstanceOfType(target))
                    continue;
                prop.SetValue(target, prop.GetValue(source));
            }
        }
    }
}
