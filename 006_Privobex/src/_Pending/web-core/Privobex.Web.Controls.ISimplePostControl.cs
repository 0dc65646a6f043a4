// Placeholder until the owner's type lands on main.
namespace Privobex.Web.Controls;

public interface ISimplePostControl : ISimpleControl
{
    string Key { get; set; }
    void SetValue(string value);
    void ProcessValidPost();
}
