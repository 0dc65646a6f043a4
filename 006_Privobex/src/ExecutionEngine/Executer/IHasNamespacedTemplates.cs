#nullable enable
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host that resolves templates by qualified name (Namespace::Name).
/// </summary>
public interface IHasNamespacedTemplates
{
    Task<NamedTemplate?> TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context);
}
