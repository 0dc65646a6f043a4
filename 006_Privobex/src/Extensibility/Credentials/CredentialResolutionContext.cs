namespace Privobex.Extensibility.Credentials;

public sealed class CredentialResolutionContext(int? applicationId, int? environmentId) : ICredentialResolutionContext
{
    /// <summary>
    /// No application or environment: only unscoped credentials are visible.
    /// </summary>
    public static CredentialResolutionContext None { get; } = new(null, null);

    public int? ApplicationId { get; } = applicationId;
    public int? EnvironmentId { get; } = environmentId;
}
