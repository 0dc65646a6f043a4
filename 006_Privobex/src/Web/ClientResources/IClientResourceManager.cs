namespace Privobex.Web.ClientResources;

public interface IClientResourceManager
{
    /// <summary>
    /// Returns the URL of a resource path: "~/x" and "/x" are application paths, other paths are
    /// under the resources base path.
    /// </summary>
    string ResolveResourcePath(string path);
    void IncludeClientResource(IClientResource resource);
}
