using Privobex.Web;

namespace System.Web;

public sealed class HttpRequest : AhHttpRequest
{
    internal HttpRequest(Microsoft.AspNetCore.Http.HttpRequest native)
        : base(native)
    {
    }
}
