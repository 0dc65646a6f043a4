using System.Text.RegularExpressions;

namespace Privobex.Web.PageFree;

/// <summary>
/// A handler served at the paths that its UrlRegex matches, created for each match.
/// </summary>
public interface IPageFreeRegexHandler
{
    static abstract Regex UrlRegex();
    static abstract IHttpAsyncHandler Create(Match match);
}
