// Placeholder until the owner's type lands on main.
namespace System.Web.UI;

public interface ITextControl
{
    string Text { get; set; }
}
