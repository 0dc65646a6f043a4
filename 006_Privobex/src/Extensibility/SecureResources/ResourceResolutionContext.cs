namespace Privobex.Extensibility.SecureResources;

public sealed class ResourceResolutionContext(int? applicationId) : IResourceResolutionContext
{
    /// <summary>
    /// Carries no application; TryCreate uses it when given a null context.
    /// </summary>
    public static ResourceResolutionContext None { get; } = new(null);

    public int? ApplicationId { get; } = applicationId;
}
