namespace Privobex.Web.ClientResources;

public interface IClientResourceHost
{
    void IncludeClientResource(IClientResource resource);
}
