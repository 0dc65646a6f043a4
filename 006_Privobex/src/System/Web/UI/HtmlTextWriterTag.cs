namespace System.Web.UI;

public enum HtmlTextWriterTag
{
    A,
    Div,
    Input,
    Link,
    Script,
    Span,
    Textarea
}
