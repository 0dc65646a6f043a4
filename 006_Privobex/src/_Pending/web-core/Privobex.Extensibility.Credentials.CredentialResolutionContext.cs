// Placeholder until the owner's type lands on main.
namespace Privobex.Extensibility.Credentials;

public sealed class CredentialResolutionContext(int? applicationId, int? environmentId)
{
    public static CredentialResolutionContext None { get; } = new(null, null);
}
