using Microsoft.AspNetCore.DataProtection;

namespace Privobex.Web.Security;

/// <summary>
/// Protects data with a key kept on this machine, so only this machine can unprotect it.
/// </summary>
public static class AhMachineKey
{
    private static readonly IDataProtector protector = DataProtectionProvider.Create("Privobex").CreateProtector(nameof(AhMachineKey));

    public static byte[] Protect(byte[] data) => protector.Protect(data);
    public static byte[] Unprotect(byte[] data) => protector.Unprotect(data);
}
