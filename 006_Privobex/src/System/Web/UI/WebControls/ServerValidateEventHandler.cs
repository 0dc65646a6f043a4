namespace System.Web.UI.WebControls;

public delegate void ServerValidateEventHandler(object source, ServerValidateEventArgs args);
