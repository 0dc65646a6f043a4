// Placeholder until the owner's type lands on main.
using NativeHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace Privobex.Web;

public class AhHttpContext
{
    public static AhHttpContext Current => null;
    public NativeHttpContext NativeContext => null;
    public AhHttpResponse Response => null;
}
