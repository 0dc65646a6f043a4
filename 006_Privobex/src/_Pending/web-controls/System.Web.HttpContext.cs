// Placeholder until the owner's type lands on main.
using Privobex.Web;

namespace System.Web;

public sealed class HttpContext : AhHttpContext
{
}
