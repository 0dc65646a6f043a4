// Placeholder until the owner's type lands on main.
namespace System.Web.UI;

public delegate void RenderMethod(HtmlTextWriter output, Control container);
