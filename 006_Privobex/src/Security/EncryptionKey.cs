namespace Privobex.Security;

/// <summary>
/// Which key protects data that the web application must read back later, such as sign-in cookies: this machine's key
/// (AhMachineKey) when <see cref="PreferMachineKey"/> is true, otherwise the product's encryption
/// key (<see cref="DbUpdater.Encrypter.Default"/>) when one is configured, so that every server of a cluster can read it.
/// </summary>
public static class EncryptionKey
{
    public static bool PreferMachineKey { get; set; } = true;
}
