namespace System.Web.UI.WebControls;

public enum TextAlign
{
    Left,
    Right
}
