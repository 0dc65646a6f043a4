namespace Privobex.Web.ClientResources;

public static class IClientResourceHostExtensions
{
    public static void IncludeClientResources(this IClientResourceHost host, params IClientResource[] resources)
    {
        // Resources are included in the order given.
        foreach (var resource in resources)
            host.IncludeClientResource(resource);
    }
}
