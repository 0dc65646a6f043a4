namespace Privobex.Web.Editors;

/// <summary>
/// Where a variable template's input is shown; a job's prompts have no further scope.
/// </summary>
public sealed class VariableTemplateContext
{
}
