// Placeholder until the owner's type lands on main.
using Privobex.Extensibility.IssueSources;

namespace Privobex.Web.Editors;

public class VariableTemplateInput
{
    public VariableTemplateInput(IVariableTemplate variable, VariableTemplateContext context)
    {
    }
}
