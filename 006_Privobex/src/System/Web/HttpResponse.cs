using Privobex.Web;

namespace System.Web;

public sealed class HttpResponse : AhHttpResponse
{
    internal HttpResponse(Microsoft.AspNetCore.Http.HttpResponse native)
        : base(native)
    {
    }
}
