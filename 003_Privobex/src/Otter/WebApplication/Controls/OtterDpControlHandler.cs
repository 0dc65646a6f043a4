/*
 * Serves JSON at /control for the data-bound controls. The query string names a control type,
 * which BuildUrl encodes and OtterDpControlBase uses as its post URL. Each request creates an
 * instance of that type through Activator, casts it to DpControlBase and lets it handle the
 * request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.Otter.WebApplication.Controls.DP;

namespace Privobex.Otter.WebApplication.Controls
{
    [CanonicalUrl("/control")]
    internal sealed class OtterDpControlHandler : SimpleAsyncHandler
    {
        [QualifiedTypeQueryStringArgument]
        public Type ControlType { get; set; }

        protected override string ResponseContentType => "application/json";

        public static string BuildUrl(Type controlType) => HttpArgumentProvider.BuildUrl<OtterDpControlHandler>(new KeyValuePair<string, object>(nameof(ControlType), controlType));

        protected override Task ProcessRequestAsync(HttpContext context)
        {
            var handler = (DpControlBase)Activator.CreateInstance(this.ControlType);
            return handler.ProcessRequestAsync(context);
        }
    }
}
