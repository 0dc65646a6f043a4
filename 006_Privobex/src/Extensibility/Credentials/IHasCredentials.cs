#nullable enable

namespace Privobex.Extensibility.Credentials;

/// <summary>
/// A component that names the credentials it uses.
/// </summary>
public interface IHasCredentials
{
    string? CredentialName { get; }
}

/// <summary>
/// A component whose credentials are of type <typeparamref name="TCredentials"/>.
/// </summary>
public interface IHasCredentials<TCredentials> : IHasCredentials where TCredentials : SecureCredentials
{
}
