namespace Privobex.Web.ClientResources;

/// <summary>
/// What includes client resources; implementers take either form, and each form, when not
/// implemented, forwards to the other.
/// </summary>
public interface IClientResourceHost
{
    void IncludeClientResource(IClientResource resource) => this.IncludeClientResource((ClientResource)resource);
    void IncludeClientResource(ClientResource resource) => this.IncludeClientResource((IClientResource)resource);
}
