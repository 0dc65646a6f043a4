namespace System.Web.UI;

public delegate void RenderMethod(HtmlTextWriter output, Control container);
