namespace Privobex.Extensibility;

/// <summary>
/// The configured (unevaluated) property values of a component, as an editor or a description sees them.
/// </summary>
public interface IComponentConfiguration
{
    ComponentConfigurationValue this[string propertyName] { get; }
    object EditorContext { get; }
}
