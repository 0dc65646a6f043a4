namespace System.Web.UI;

public enum HtmlTextWriterAttribute
{
    Class,
    Href,
    Id,
    Name,
    Onclick,
    Rel,
    Src,
    Style,
    Type,
    Value
}
