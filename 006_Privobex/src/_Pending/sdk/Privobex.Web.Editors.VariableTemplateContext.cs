// Placeholder until the owner's type lands on main.
namespace Privobex.Web.Editors;

public sealed class VariableTemplateContext
{
}
