namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// Marks a component that reads arguments of its own beyond its [ScriptAlias] properties, so
/// arguments that match no property are not an error.
/// </summary>
public interface ICustomArgumentMapper
{
}
