using System.Threading.Tasks;

namespace Privobex.Web;

public interface IHttpAsyncHandler
{
    /// <summary>
    /// Answers one request through the framework's wrapped context.
    /// </summary>
    Task ProcessRequestAsync(AhHttpContext context);
}
