/*
 * Stores per-user interface preferences (time zone, date and time formats, dark mode) in the
 * database, keyed by the signed-in user's name. Each public property reads or writes through
 * ReadValue or WriteValue, which use the calling member's name as the setting key. Reads come from
 * a per-user dictionary held in the HTTP cache for five minutes and loaded from the database on a
 * miss. Writes save one value and then evict that cache entry so the next read reloads it. Without
 * an HTTP context or a known, non-anonymous user, reads yield nothing and writes are dropped.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Privobex.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Web;
using Privobex.Otter.Web.Security;
using Privobex.Web;

namespace Privobex.Otter.Users;

public static class UserConfig
{
    private const string RootCacheKey = "CurrentUserConfig:";

    /// <summary>
    /// The key defaults to the calling property's name, so renaming a property changes which stored
    /// setting it maps to.
    /// </summary>
    private static string? ReadValue([CallerMemberName]string key = null!) => GetUserConfig().TryGetValue(key, out var value) ? value : null;
    private static void WriteValue(string? value, [CallerMemberName] string key = null!)
    {
        var context = AhHttpContext.Current;
        if (context == null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return;

        var username = ((IUserDirectoryPrincipal?)WebUserContext.UserInfo)?.Name;
        if (string.IsNullOrEmpty(username))
            return;

        DB.UserConfiguration_SetValue(username, key, value);
        // The cached dictionary is immutable, so it is evicted rather than patched; the next
        // GetUserConfig call reloads every value.
        context.Cache.Remove(RootCacheKey + username);
    }
    /// <summary>
    /// Yields null when the value is missing or not parseable as a boolean, so each caller picks
    /// its own default.
    /// </summary>
    private static bool? ReadBoolean([CallerMemberName]string key = null!) => bool.TryParse(ReadValue(key), out var value) ? value : null;
    private static void WriteValue(bool value, [CallerMemberName]string key = null!) => WriteValue(value.ToString(), key);

    private static ImmutableDictionary<string, string> GetUserConfig()
    {
        var context = AhHttpContext.Current;
        if (context == null || !WebUserContext.IsAvailable || WebUserContext.IsAnonymous)
            return ImmutableDictionary<string, string>.Empty;

        var username = ((IUserDirectoryPrincipal?)WebUserContext.UserInfo)?.Name;
        if (string.IsNullOrEmpty(username))
            return ImmutableDictionary<string, string>.Empty;

        if (context.Cache.Get(RootCacheKey + username) is not ImmutableDictionary<string, string> configs)
        {
            configs = ReadValues(username);
            context.Cache.Add(RootCacheKey + username, configs, DateTime.UtcNow.AddMinutes(5));
        }

        return configs;
    }

    private static ImmutableDictionary<string, string> ReadValues(string userName)
    {
        var result = DB.UserConfiguration_GetUserConfiguration(userName);
        if (result.Count == 0)
            return ImmutableDictionary<string, string>.Empty;

        var dics = ImmutableDictionary.CreateBuilder<string, string>();
        foreach (var r in result)
            dics[r.Key_Name] = r.Value_Text;

        return dics.ToImmutable();
    }

    public static TimeZoneInfo? TimeZone
    {
        get
        {
            var value = ReadValue();
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Stored text is tried first as a system time zone id, then as a serialized custom
            // zone; anything else gives null.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(value);
            }
            catch
            {
            }

            try
            {
                return TimeZoneInfo.FromSerializedString(value);
            }
            catch
            {
            }

            return null;
        }
        set
        {
            if (value == null)
            {
                WriteValue(null);
                return;
            }

            // Zones with an id are stored by id; others are stored in the full serialized form,
            // which the getter's second attempt accepts.
            if (!string.IsNullOrWhiteSpace(value.Id))
            {
                WriteValue(value.Id);
            }
            else
            {
                WriteValue(value.ToSerializedString());
            }
        }
    }
    public static string? ShortDateFormat { get => ReadValue(); set => WriteValue(value); }
    public static string? ShortTimeFormat { get => ReadValue(); set => WriteValue(value); }
    public static string? LongTimeFormat { get => ReadValue(); set => WriteValue(value); }
    public static bool DarkMode { get => ReadBoolean() ?? default; set => WriteValue(value); }
    /// <summary>
    /// Anonymous users always get true; signed-in users get false unless they saved true.
    /// </summary>
    public static bool HideDarkModePrompt { get => WebUserContext.IsAnonymous || (ReadBoolean() ?? false); set => WriteValue(value); }
}
