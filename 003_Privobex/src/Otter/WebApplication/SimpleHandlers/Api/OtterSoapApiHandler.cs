/*
 * Serves the SOAP API for every path under /api/soap, passing Privobex.Otter to the shared SOAP
 * handler base.
 */
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    [RegexUrl("/api/soap", ".*")]
    internal sealed class OtterSoapApiHandler : SoapServiceHandlerBase
    {
        public OtterSoapApiHandler() : base("Privobex.Otter")
        {
        }
    }
}
