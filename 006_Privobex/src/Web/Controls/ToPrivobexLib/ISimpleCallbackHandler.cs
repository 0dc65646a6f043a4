using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Controls.ToPrivobexLib
{
    /// <summary>
    /// A control that answers requests its script makes back to the page.
    /// </summary>
    public interface ISimpleCallbackHandler
    {
        Task ProcessRequestAsync(HttpContext context, string eventName, string eventArgument);
    }
}
