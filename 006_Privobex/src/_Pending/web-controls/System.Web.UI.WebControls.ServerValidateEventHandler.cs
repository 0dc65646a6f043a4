// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public delegate void ServerValidateEventHandler(object source, ServerValidateEventArgs args);
