using System.Text.RegularExpressions;
using Privobex.Web.Handlers;

namespace Privobex.Web.PageFree;

/// <summary>
/// Creates a new T for each request whose path matches the pattern.
/// </summary>
public sealed class RegexHandlerFactory<T> : HandlerFactory where T : IHttpAsyncHandler, new()
{
    private readonly Regex regex;

    public RegexHandlerFactory(string pattern) => this.regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public override IHttpAsyncHandler CreateHandler(GetHandlerParams args) => this.regex.IsMatch(args.Url) ? new T() : null;
}
