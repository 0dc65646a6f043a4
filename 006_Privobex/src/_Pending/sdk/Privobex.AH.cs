// Placeholder until the owner's type lands on main.
#nullable enable
namespace Privobex;

public static class AH
{
    public static string? Unprotect(this System.Security.SecureString? value) => throw new System.NotImplementedException();
}
