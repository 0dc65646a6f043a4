using System.Web;

namespace Privobex.Web.PageFree;

/// <summary>
/// A page exposes its context and help link; the extension methods add modal checks and
/// side-by-side resources.
/// </summary>
public interface IPrivobexPage
{
    HttpContext Context { get; }
    string GetHelpUrl();
}
