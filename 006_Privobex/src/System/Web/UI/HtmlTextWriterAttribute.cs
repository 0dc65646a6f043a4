namespace System.Web.UI;

public enum HtmlTextWriterAttribute
{
    Href,
    Onclick,
    Rel,
    Type
}
