using System.Collections.Generic;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Lists the client resources a control needs on the page.
    /// </summary>
    public interface ISimpleClientResourceConsumer
    {
        IEnumerable<ClientResource> GetClientResources();
    }
}
