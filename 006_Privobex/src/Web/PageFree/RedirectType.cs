namespace Privobex.Web.PageFree;

/// <summary>
/// The HTTP status code of a redirect.
/// </summary>
public enum RedirectType
{
    Permanent = 301,
    PermanentRedirect301 = 301,
    HTTP301 = 301,
    Temporary = 302,
    TemporaryRedirect = 307
}
