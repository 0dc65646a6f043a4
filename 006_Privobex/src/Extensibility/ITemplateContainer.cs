namespace Privobex.Extensibility;

/// <summary>
/// A control that holds a template of <typeparamref name="T"/>.
/// </summary>
public interface ITemplateContainer<T>
{
}
