// Placeholder until the owner's type lands on main.
namespace Privobex.Security;

public static class EncryptionKey
{
    public static bool PreferMachineKey { get; set; } = true;
}
