namespace System.Web.UI.WebControls;

public enum TextBoxMode
{
    SingleLine,
    MultiLine,
    Password
}
