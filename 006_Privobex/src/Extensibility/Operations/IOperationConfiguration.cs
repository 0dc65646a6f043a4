namespace Privobex.Extensibility.Operations;

/// <summary>
/// The configured property values of an operation, by property name, as written in the script.
/// </summary>
public interface IOperationConfiguration : IComponentConfiguration
{
}
