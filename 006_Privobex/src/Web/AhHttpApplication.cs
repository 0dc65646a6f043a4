using System.Web;

namespace Privobex.Web;

/// <summary>
/// What the module's request events receive: the request's context and its shortcuts.
/// </summary>
public sealed class AhHttpApplication
{
    internal AhHttpApplication(HttpContext context) => this.Context = context;

    public AhHttpContext Context { get; }
    public AhHttpRequest Request => this.Context.Request;
    public AhHttpResponse Response => this.Context.Response;
}
