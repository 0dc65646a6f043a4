namespace System.Web;

/// <summary>
/// Builds the response's Cache-Control header.
/// </summary>
public sealed class HttpCachePolicy
{
    private readonly Microsoft.AspNetCore.Http.HttpResponse native;
    private HttpCacheability cacheability = HttpCacheability.Private;
    private string extensions;

    internal HttpCachePolicy(Microsoft.AspNetCore.Http.HttpResponse native) => this.native = native;

    public void SetCacheability(HttpCacheability cacheability)
    {
        this.cacheability = cacheability;
        this.Apply();
    }
    public void AppendCacheExtension(string extension)
    {
        this.extensions = string.IsNullOrEmpty(this.extensions) ? extension : this.extensions + ", " + extension;
        this.Apply();
    }

    private void Apply()
    {
        var value = this.cacheability switch
        {
            HttpCacheability.NoCache => "no-cache",
            HttpCacheability.Public => "public",
            _ => "private"
        };
        this.native.Headers.CacheControl = string.IsNullOrEmpty(this.extensions) ? value : value + ", " + this.extensions;
    }
}
