using System.Web;

namespace Privobex.Web;

public static class HttpContextThatWorksOnLinux
{
    /// <summary>
    /// Returns whatever HttpContext.Current returns, without caching.
    /// </summary>
    public static HttpContext Current => HttpContext.Current;
}
