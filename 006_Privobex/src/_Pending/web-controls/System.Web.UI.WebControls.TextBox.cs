// Placeholder until the owner's type lands on main.
namespace System.Web.UI.WebControls;

public class TextBox : WebControl, ITextControl
{
    public virtual string Text { get; set; }
    public virtual TextBoxMode TextMode { get; set; }
    public virtual bool ReadOnly { get; set; }
    public virtual int MaxLength { get; set; }
    protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Input;
}
