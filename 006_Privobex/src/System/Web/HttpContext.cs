using Privobex.Web;
using NativeHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace System.Web;

/// <summary>
/// The concrete context of a request (see AhHttpContext).
/// </summary>
public sealed class HttpContext : AhHttpContext
{
    internal HttpContext(NativeHttpContext nativeContext)
        : base(nativeContext)
    {
    }

    public static new HttpContext Current => AhHttpContext.Current as HttpContext;
}
