// Placeholder until the owner's type lands on main.
namespace System.Web.UI.HtmlControls;

public class HtmlGenericControl : Control
{
    public string TagName { get; set; }
    public string InnerHtml { get; set; }
    public string InnerText { get; set; }
}
