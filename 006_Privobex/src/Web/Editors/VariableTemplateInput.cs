using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors;

/// <summary>
/// The input that a variable template shows when a job prompts for the variable; Value is the
/// posted value.
/// </summary>
public abstract class VariableTemplateInput : Control, ISimplePostControl
{
    public string Key { get; set; }
    public string Value { get; set; }

    public abstract void WriteHtml(SlimHtmlTextWriter writer);

    void ISimplePostControl.SetValue(string value) => this.Value = value;
    void ISimplePostControl.ProcessValidPost()
    {
    }
}
