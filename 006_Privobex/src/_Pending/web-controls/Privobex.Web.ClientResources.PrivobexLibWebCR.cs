// Placeholder until the owner's type lands on main.
namespace Privobex.Web.ClientResources;

public static class PrivobexLibWebCR
{
    public static ClientResource inedojq_actionhyperlink => null;
}
