namespace System.Web.UI;

public interface ITextControl
{
    string Text { get; set; }
}
