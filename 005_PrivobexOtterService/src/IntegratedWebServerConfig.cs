/*
 * Reads the integrated web server settings from appSettings. Each property's key is
 * "IntegratedWebServer." plus the property's own name, which CallerMemberName supplies. Prefixes
 * falls back to SharedConfig.WebServerUrls when its setting is missing or blank.
 */
using System.Configuration;
using System.Runtime.CompilerServices;

namespace Privobex.Otter.Service;
internal static class IntegratedWebServerConfig
{
    public static IReadOnlyList<string> Prefixes => ReadAppSettingsArray() ?? SharedConfig.WebServerUrls;
    public static string? WebAppPath => ReadAppSettingsString();
    public static string? ReservationUser => ReadAppSettingsString();

    private static string? ReadAppSettingsString([CallerMemberName] string keyName = null!) => ConfigurationManager.AppSettings["IntegratedWebServer." + keyName];
    private static bool? ReadAppSettingsBool([CallerMemberName] string keyName = null!) => bool.TryParse(ReadAppSettingsString(keyName), out var value) ? value : null;
    private static IReadOnlyList<string>? ReadAppSettingsArray([CallerMemberName] string keyName = null!)
    {
        var value = ReadAppSettingsString(keyName);
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Splits on semicolons, trims each entry and drops empty ones, so "a; ;b" yields two
        // prefixes.
        return [.. value.Split(';').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s))];
    }
}
