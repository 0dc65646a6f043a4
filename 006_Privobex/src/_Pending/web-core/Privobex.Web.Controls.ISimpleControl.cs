// Placeholder until the owner's type lands on main.
namespace Privobex.Web.Controls;

public interface ISimpleControl
{
    void WriteHtml(SlimHtmlTextWriter writer);
}
