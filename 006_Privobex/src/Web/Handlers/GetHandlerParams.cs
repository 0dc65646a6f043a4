namespace Privobex.Web.Handlers;

public sealed class GetHandlerParams
{
    public GetHandlerParams(AhHttpContext context, string requestType, string url, string pathTranslated)
    {
        this.Context = context;
        this.RequestType = requestType ?? context?.Request.HttpMethod;
        this.Url = url ?? context?.NativeContext.Request.Path.Value;
        this.PathTranslated = pathTranslated;
    }

    public AhHttpContext Context { get; }
    public string RequestType { get; }
    /// <summary>
    /// The request path within the application, without the query string.
    /// </summary>
    public string Url { get; }
    public string PathTranslated { get; }
}
