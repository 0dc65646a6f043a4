namespace System.Web.UI;

/// <summary>
/// Marks a control whose ID prefixes the unique IDs of the controls below it.
/// </summary>
public interface INamingContainer
{
}
