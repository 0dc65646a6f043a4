namespace System.Web.UI.WebControls;

public enum ValidationDataType
{
    String,
    Integer,
    Double,
    Date,
    Currency
}
