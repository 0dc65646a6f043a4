namespace Privobex.Extensibility.SecureResources;

public interface IResourceResolutionContext
{
    /// <summary>
    /// The application a resource is looked up for; null for none.
    /// </summary>
    int? ApplicationId { get; }
}
