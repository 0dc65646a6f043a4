namespace Privobex.Extensibility;

/// <summary>
/// A type, such as an operation, whose statement arguments are the properties of its template, a <typeparamref name="T"/>.
/// </summary>
public interface ITemplateContainer<T>
{
}
