namespace System.Web.UI.WebControls;

public enum ValidationCompareOperator
{
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanEqual,
    LessThan,
    LessThanEqual,
    DataTypeCheck
}
