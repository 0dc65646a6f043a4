// Placeholder until the owner's type lands on main.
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
