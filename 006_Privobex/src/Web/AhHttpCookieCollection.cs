using Microsoft.AspNetCore.Http;

namespace Privobex.Web;

/// <summary>
/// Request cookies are read through the indexer; cookies added to the response's collection are
/// sent with it, and a null value deletes the cookie.
/// </summary>
public sealed class AhHttpCookieCollection
{
    private readonly IRequestCookieCollection requestCookies;
    private readonly IResponseCookies responseCookies;

    internal AhHttpCookieCollection(IRequestCookieCollection requestCookies) => this.requestCookies = requestCookies;
    internal AhHttpCookieCollection(IResponseCookies responseCookies) => this.responseCookies = responseCookies;

    public AhHttpCookie this[string name] => this.requestCookies != null && this.requestCookies.TryGetValue(name, out var value) ? new AhHttpCookie(name, value) : null;

    public void Add(AhHttpCookie cookie)
    {
        if (this.responseCookies == null)
            return;

        var options = new CookieOptions { HttpOnly = cookie.HttpOnly, Path = cookie.Path, Expires = cookie.Expires };
        if (cookie.Value == null)
            this.responseCookies.Delete(cookie.Name, options);
        else
            this.responseCookies.Append(cookie.Name, cookie.Value, options);
    }
}
