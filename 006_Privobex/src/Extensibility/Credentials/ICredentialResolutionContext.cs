namespace Privobex.Extensibility.Credentials;

/// <summary>
/// The scope credentials are looked up in: credentials of another environment are not visible.
/// </summary>
public interface ICredentialResolutionContext
{
    int? EnvironmentId { get; }
}
