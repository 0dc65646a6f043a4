using System.Web;

namespace Privobex.Web;

/// <summary>
/// Gives one name to HttpContext.Current for the current request.
/// </summary>
public static class PrivobexHttpContext
{
    public static HttpContext Current => HttpContext.Current;
}
