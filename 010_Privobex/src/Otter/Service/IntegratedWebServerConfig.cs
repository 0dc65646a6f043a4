/*
 * Reads the integrated web server settings from appSettings under keys prefixed
 * "IntegratedWebServer.". CallerMemberName supplies the calling property's name as the rest of the
 * key, so Enabled reads "IntegratedWebServer.Enabled". Enabled and Prefixes fall back to
 * SharedConfig when their setting is absent or unusable, and the other two properties return null
 * when absent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Privobex.Otter.Service
{
    internal static class IntegratedWebServerConfig
    {
        public static bool Enabled => ReadAppSettingsBool() ?? SharedConfig.WebServerEnabled;
        public static IReadOnlyList<string> Prefixes => ReadAppSettingsArray() ?? SharedConfig.WebServerUrls;
        public static string WebAppPath => ReadAppSettingsString();
        public static string ReservationUser => ReadAppSettingsString();

        private static string ReadAppSettingsString([CallerMemberName] string keyName = null) => ConfigurationManager.AppSettings["IntegratedWebServer." + keyName];
        private static bool? ReadAppSettingsBool([CallerMemberName] string keyName = null)
        {
            var value = ReadAppSettingsString(keyName);
            // A missing value or unparseable text such as "yes" gives null, which makes Enabled
            // use the shared setting.
            if (!bool.TryParse(value, out var b))
                return null;

            return b;
        }
        private static IReadOnlyList<string> ReadAppSettingsArray([CallerMemberName] string keyName = null)
        {
            var value = ReadAppSettingsString(keyName);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // "a; ;b " yields ["a","b"]; a value of ";" yields an empty array, not null, so no
            // fallback happens.
            return value.Split(';').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }
    }
}
