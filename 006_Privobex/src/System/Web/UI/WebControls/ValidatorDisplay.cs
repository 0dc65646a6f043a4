namespace System.Web.UI.WebControls;

public enum ValidatorDisplay
{
    None,
    Static,
    Dynamic
}
