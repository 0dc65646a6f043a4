using System.Threading.Tasks;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// The legacy SOAP API endpoint. SOAP is not served on this platform: requests get 410 with a
/// pointer to the JSON API.
/// </summary>
[WriteExceptionsAsText]
public abstract class SoapServiceHandlerBase : IHttpAsyncHandler
{
    protected SoapServiceHandlerBase(string serviceName)
    {
        this.ServiceName = serviceName;
    }

    protected string ServiceName { get; }

    public Task ProcessRequestAsync(AhHttpContext context)
    {
        throw new HttpException(410, $"The SOAP API ({this.ServiceName}) is no longer available; use the JSON API at /api/json instead.");
    }
}
