// Placeholder until the owner's type lands on main.
namespace Privobex.Web.ClientResources;

public static class PrivobexLibWebCR
{
    public static ClientResource inedojq_actionhyperlink => null;
    public static ClientResource inedojq_codeeditor => null;
    public static ClientResource select2 => null;
}
