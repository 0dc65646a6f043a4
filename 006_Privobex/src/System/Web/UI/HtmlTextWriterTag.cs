namespace System.Web.UI;

public enum HtmlTextWriterTag
{
    Unknown,
    A,
    Div,
    Input,
    Link,
    Script,
    Span,
    Textarea
}
