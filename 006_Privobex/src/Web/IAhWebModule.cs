using System.Threading.Tasks;
using NativeHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace Privobex.Web;

/// <summary>
/// The application's request pipeline, which UseAhWeb runs for every request.
/// </summary>
public interface IAhWebModule
{
    Task ProcessRequestAsync(NativeHttpContext context);
}
