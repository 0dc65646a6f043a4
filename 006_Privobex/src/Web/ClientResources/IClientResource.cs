using System.Collections.Generic;
using System.Web.UI;

namespace Privobex.Web.ClientResources;

/// <summary>
/// A script, stylesheet or other head content that a page includes once, after the resources it
/// depends on; resources with the same key are the same resource.
/// </summary>
public interface IClientResource
{
    string GetKey(IClientResourceManager resourceManager);
    IEnumerable<IClientResource> GetDependencies(IClientResourceManager resourceManager);
    void Render(HtmlTextWriter writer, IClientResourceManager resourceManager);
}
