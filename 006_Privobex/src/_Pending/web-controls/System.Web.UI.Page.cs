// Placeholder until the owner's type lands on main.
namespace System.Web.UI;

public class Page : Control
{
    public ClientScriptManager ClientScript { get; } = new();
}
