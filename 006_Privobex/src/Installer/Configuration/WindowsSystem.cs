#nullable enable
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Privobex.Installer.Configuration;

public static class WindowsSystem
{
    public static Task<bool> GetIsASPNETInstalledAsync()
    {
        return Task.Run(() =>
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET\4.0.30319.0");
            return key != null;
        });
    }
}
