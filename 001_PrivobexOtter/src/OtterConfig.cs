/*
 * Exposes Otter's persisted settings as static properties grouped by area into nested classes.
 * Each area stores string values through ConfigSource under a key of the form Area.PropertyName,
 * and [CallerMemberName] supplies the property name. Getters supply a default with ?? or a
 * platform check when nothing is stored. A few setters also update SharedConfig or reset related
 * flags. The string WriteValue helpers call InvalidateCache after storing, which clears the
 * ConfigSource cache and then raises CacheInvalidated. Licensing.SetKey writes three keys in one
 * database transaction, and Proxy turns its settings into the process-wide default web proxy.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.Configuration;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Otter.Configuration;
using static Privobex.Otter.Data.DB;
using Privobex.Otter.Licensing;

namespace Privobex.Otter;

/// <summary>
/// Contains configuration settings for Otter.
/// </summary>
[ConfigTable<ConfigSource>]
public static partial class OtterConfig
{
    /// <summary>
    /// Raised by InvalidateCache after the ConfigSource cache has been cleared, so a handler that
    /// rereads settings gets fresh values. The sender is null because the class is static.
    /// </summary>
    public static event EventHandler? CacheInvalidated;

    /// <summary>
    /// Invalidates all Otter caches.
    /// </summary>
    /// <remarks>
    /// Useful after setting a value in this class and you need Otter to recognize it right away.
    /// </remarks>
    public static void InvalidateCache()
    {
        // The source cache is cleared before the event fires. If the order were reversed, a
        // handler could read stale cached values.
        ConfigSource.InvalidateCache();
        CacheInvalidated?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The key is the bare caller name with no area prefix, unlike the nested classes' helpers.
    /// ThrowIfNull only trips when a caller passes null explicitly, because [CallerMemberName]
    /// fills the name otherwise.
    /// </summary>
    private static string? ReadValue([CallerMemberName] string? key = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        return ConfigSource.GetValue(key);
    }
    /// <summary>
    /// The value is stored before the cache is invalidated, so the next read goes back to the
    /// source and finds the new value.
    /// </summary>
    private static void WriteValue(string? value, [CallerMemberName] string? key = null)
    {
        ArgumentNullException.ThrowIfNull(key);
        ConfigSource.SetValue(key, value);
        InvalidateCache();
    }


    /// <summary>
    /// Contains configuration settings for Otter agents.
    /// </summary>
    public static partial class Agents
    {
        [Description("The agent instance name to connect to. When not specified, the default (unnamed) instance is used. Requires PrivobexAgent v43 or newer.")]
        public static string? InstanceId
        {
            // Has no default, so an unset value reads as null.
            get => ReadValue();
            set => WriteValue(value);
        }

        [Description("The number of minutes to wait when attempting to check/update a PowerShell agent before closing the connection and trying again.")]
        [DefaultValue(10)]
        public static int PowerShellScanTimeout
        {
            // The ?? literal is the value actually used when nothing is stored. [DefaultValue]
            // does not feed the getter, so the two must be kept equal by hand.
            get => ReadValue<int>() ?? 10;
            set => WriteValue(value);
        }

        [Description("Specifies the port that the Otter service will listen to for incoming connections when the ListenerEnabled value is set to true.")]
        [Undisclosed, DefaultValue(46336)]
        public static int ListenerPort
        {
            // Reads as 46336 when unset, matching the [DefaultValue] above.
            get => ReadValue<int>() ?? 46336;
            set => WriteValue(value);
        }
        [Description("Specifies the thumbprint of the X509 certificate used to secure the listener when the ListenerEnabled value is set to true.")]
        [Undisclosed]
        public static string? ListenerCertificateThumbprint
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("When true, the Otter service will listen for incoming connections from Privobex agents configured for outgoing connections.")]
        [Undisclosed]
        public static bool ListenerEnabled
        {
            // The listener stays off unless true has been stored explicitly.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        /// <summary>
        /// The stored key is the nested class name plus the property name; for example,
        /// ListenerPort reads "Agents.ListenerPort". Renaming a property or this class changes the
        /// key, and previously stored values would no longer be found.
        /// </summary>
        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Agents) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Writes to the prefixed key and then invalidates all caches through the outer
            // InvalidateCache, which also raises CacheInvalidated.
            ConfigSource.SetValue(nameof(Agents) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for the diagnostics center.
    /// </summary>
    public static partial class Diagnostics
    {
        [Description("The minimum log level to record in the diagnostics center. 0 is debug, 10 is info, 20 is warning, 30 is error.")]
        [DefaultValue(20)]
        public static int MinimumLogLevel
        {
            // Reads as 20 when unset, the warning level according to the description's scale.
            get => ReadValue<int>() ?? 20;
            set => WriteValue(value);
        }
        [Undisclosed]
        public static DateTime? LoupeEnabledUntil
        {
            // Has no default, so an unset value reads as null. IsLoupeEnabled treats null as
            // disabled.
            get => ReadValue<DateTime>();
            set => WriteValue(value);
        }

        [Description("Customer experience improvement program enrollment: 0 is disabled with the opt-in notification shown, -1 is disabled without it, 1 is enabled.")]
        [DefaultValue(0)]
        public static int CeipEnabled
        {
            get => ReadValue<int>() ?? 0;
            set => WriteValue(value);
        }

        [Undisclosed]
        public static string DbVersion
        {
            // Coalesces to string.Empty, so callers never receive null from this getter.
            get => ReadValue() ?? string.Empty;
            set => WriteValue(value);
        }

        /// <summary>
        /// Treats the setting as a time window. If nothing is stored, the result is false. If the
        /// stored moment is later than now, the result is true, and it becomes false once that
        /// moment passes, without any write.
        /// </summary>
        public static bool IsLoupeEnabled()
        {
            if (!LoupeEnabledUntil.HasValue)
                return false;

            // The comparison uses DateTime.UtcNow, so the stored moment is compared as a UTC time.
            // A value saved in local time would shift the cutoff by the zone offset.
            return DateTime.UtcNow < LoupeEnabledUntil.Value;
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // The key takes the form "Diagnostics.<property>"; for example, MinimumLogLevel reads
            // "Diagnostics.MinimumLogLevel".
            return ConfigSource.GetValue(nameof(Diagnostics) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Diagnostics) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for Otter job executions.
    /// </summary>
    public static partial class Execution
    {
        [Description("Determines the number of seconds that should elapse before routine configuration drift collection and remediation occurs. A value of 0 disables routine configuration drift collection, and a negative value will cause the routine configuration to only occur one time immediately when the Otter service is started. A value of 1 hour (3600 seconds) is recommended for most installations.")]
        [DefaultValue(3600)]
        public static int RoutineConfigurationExecutionThrottle
        {
            // Reads as 3600 seconds when unset. Per the description, 0 and negative values change
            // the scheduling mode rather than meaning zero delay.
            get => ReadValue<int>() ?? 3600;
            set => WriteValue(value);
        }

        [Description("The default temporary directory for executions on the Otter server.")]
        public static string DefaultWorkingDirectory
        {
            // The second argument is rebuilt on every read from Path.GetTempPath(), so it follows
            // the temp directory of whichever process reads the setting.
            get => AH.CoalesceString(ReadValue(), PathEx.Combine(Path.GetTempPath(), "OtterTemp"));
            set => WriteValue(value);
        }

        [Description("The maximum number of execution logs to retain for each server. Set to -1 to keep all logs.")]
        [DefaultValue(-1)]
        public static int LogRetentionPerServer
        {
            // Reads as -1 when unset. According to the description, -1 keeps every log.
            get => ReadValue<int>() ?? -1;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Execution) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Execution) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Configures extension management.
    /// </summary>
    public static class Extensions
    {
        [Description("The full path of the extensions library on the Otter server.")]
        public static string ExtensionsPath
        {
            get
            {
                // ReadPath forwards this property's name as the key, so the stored key is
                // "Extensions.ExtensionsPath".
                var value = ReadPath();

                // A value that is only whitespace counts as unset and drops through to the
                // platform default.
                if (!string.IsNullOrWhiteSpace(value))
                    return value;

                // On Linux an unset path becomes a fixed directory. On other platforms it is
                // string.Empty, so callers there must handle an empty path.
                return OperatingSystem.IsLinux() ? "/var/otter/extensions" : string.Empty;
            }
            set => WriteValue(value);
        }

        [Description("Extensions in this path are included with the product and are used as a fallback when not available in the extensions library path.")]
        public static string BuiltInExtensionsPath
        {
            get
            {
                // Follows the same rule as ExtensionsPath: stored non-blank text wins, and a
                // Linux-only directory or string.Empty is returned otherwise.
                var value = ReadPath();

                if (!string.IsNullOrWhiteSpace(value))
                    return value;

                return OperatingSystem.IsLinux() ? "/usr/local/otter/extensions" : string.Empty;
            }
            set => WriteValue(value);
        }

        [Description("URL of the ProGet universal feed that contains available extensions.")]
        [DefaultValue("https://extensions.example/upack/Extensions/"), Undisclosed]
        public static string UpdateFeedUrl
        {
            get => AH.CoalesceString(ReadValue(), "https://extensions.example/upack/Extensions/");
            set => WriteValue(value);
        }

        [Description("The temporary path used for extensions by the web application.")]
        public static string? WebTempPath
        {
            // Unlike the two paths above, an unset value has no platform default and comes back as
            // null.
            get => ReadPath();
            set => WriteValue(value);
        }

        [Description("Overrides the default extension extension cache location.")]
        [Undisclosed]
        public static string? CommonCachePath
        {
            get => ReadValue();
            set => WriteValue(value);
        }

        /// <summary>
        /// The key is passed straight through to ReadValue. If ReadValue were called here without
        /// it, [CallerMemberName] would fill in "ReadPath", and every path property would read the
        /// same wrong key.
        /// </summary>
        private static string? ReadPath([CallerMemberName] string? key = null)
        {
            return ReadValue(key);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Keys take the form "Extensions.<property>".
            return ConfigSource.GetValue(nameof(Extensions) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Extensions) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for automatic infrastructure synchronization.
    /// </summary>
    public static partial class InfrastructureSync
    {
        [Description("Indicates whether automatic infrastructure synchronization is enabled."), Undisclosed]
        public static bool Enabled
        {
            // Synchronization stays off unless true has been stored.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("The secure resource name used to connect to the synchronization source."), Undisclosed]
        public static string SecureResourceName
        {
            // Coalesces to string.Empty, so an unset resource name reads as empty text rather than
            // null.
            get => ReadValue() ?? string.Empty;
            set => WriteValue(value);
        }
        [Description("The frequency (in seconds) of polling when a synchronization source is specified."), Undisclosed, DefaultValue(60)]
        public static int Frequency
        {
            // Reads as 60 seconds when unset, matching [DefaultValue(60)].
            get => ReadValue<int>() ?? 60;
            set => WriteValue(value);
        }
        [Description("Determines whether the infrastructure synchronization background task should execute in dry-run mode and not make any changes to the system."), Undisclosed]
        public static bool DryRun
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("Indicates whether automatic infrastructure synchronization banners should be shown on servers, roles, and environments pages."), Undisclosed, DefaultValue(true)]
        public static bool ShowBanner
        {
            // Reads as true when unset, so banners show by default.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(InfrastructureSync) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(InfrastructureSync) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains settings related to your product license.
    /// </summary>
    public static partial class Licensing
    {
        [Description("The license key."), Undisclosed]
        public static string? Key
        {
            // Can be set directly, but SetKey also resets the activation code and records the date
            // in one transaction.
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The activation code."), Undisclosed]
        public static string? ActivationCode
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("Indicates that Express Edition information panels should be displayed in the UI. This value is ignored for Enterprise or Trial editions of Otter."), DefaultValue(true)]
        public static bool ShowExpressEditionNotices
        {
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }
        [Undisclosed]
        public static DateTime? KeyAddedDate
        {
            // SetKey stores this value as a round-trip "O" formatted UTC string. It stays null
            // until a key has been set that way or written here.
            get => ReadValue<DateTime>();
            set => WriteValue(value);
        }

        /// <summary>
        /// Installs a new license key by writing three settings directly through the database
        /// context in a single transaction, bypassing WriteValue. The caches are therefore
        /// invalidated once, after commit, instead of once per key.
        /// </summary>
        public static void SetKey(string key)
        {
            using (var db = new Context())
            {
                // Wrapping the writes in a transaction keeps the key, the activation code and the
                // date from being stored partly.
                db.BeginTransaction();
                // The full "Licensing." key names are spelled out here because these calls do not
                // go through the prefixing WriteValue.
                db.Configuration_SetValue("Licensing.Key", key);
                // The activation code is reset to an empty string alongside the new key, so a code
                // stored for the previous key is not left in place.
                db.Configuration_SetValue("Licensing.ActivationCode", string.Empty);
                // The "O" format yields an ISO 8601 round-trip string with a UTC marker, which is
                // the text KeyAddedDate later reads back.
                db.Configuration_SetValue("Licensing.KeyAddedDate", DateTime.UtcNow.ToString("O"));
                db.CommitTransaction();
            }
            // Runs after the using block has disposed the context, so readers that reload on the
            // event see the committed values.
            InvalidateCache();
            // Clears the separate licensing information cache too, so license details derived from
            // the key are recomputed.
            LicensingInformation.InvalidateCache();
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Licensing) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Licensing) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for onboarding state.
    /// </summary>
    public static partial class Onboarding
    {
        [Undisclosed]
        public static bool BuiltInDemoComplete
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Undisclosed]
        public static bool OnboardingDisabled
        {
            // When nothing is stored, this reads as BuiltInDemoComplete, so finishing the built-in
            // demo disables onboarding until an explicit value is written.
            get => ReadValue<bool>() ?? BuiltInDemoComplete;
            set
            {
                // The new value is stored first. Setting false then resets the four progress flags
                // below, so onboarding restarts from scratch.
                WriteValue(value);
                if (value == false)
                {
                    // Each assignment goes through its own setter and WriteValue. Setting false
                    // therefore performs five writes and raises CacheInvalidated five times.
                    HasRunPsDemoJob = false;
                    HasRunJobTemplateJob = false;
                    HasRunOtterScriptDemoJob = false;
                    // Once false has been stored for OnboardingDisabled, its getter no longer
                    // falls back to this flag, so resetting it does not change that result.
                    BuiltInDemoComplete = false;
                }
            }
        }

        /// <summary>
        /// Indicates whether the script execution on-boarding task has been completed.
        /// </summary>
        [Undisclosed]
        public static bool HasRunPsDemoJob
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        /// <summary>
        /// Indicates whether the job template on-boarding task has been completed.
        /// </summary>
        [Undisclosed]
        public static bool HasRunJobTemplateJob
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        /// <summary>
        /// Indicates whether the OtterScript on-boarding task has been completed.
        /// </summary>
        [Undisclosed]
        public static bool HasRunOtterScriptDemoJob
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Onboarding) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Onboarding) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for network proxies.
    /// </summary>
    public static partial class Proxy
    {
        [Description("Determines whether Otter should use a web proxy."), Undisclosed, DefaultValue(true)]
        public static bool Enabled
        {
            // With Enabled and UseDefault both true when unset, an empty configuration makes
            // CreateFromConfig return the system proxy.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }
        [Description("Determines whether Otter should use the system default web proxy; the Enabled setting must be set to true for this value to be considered."), Undisclosed, DefaultValue(true)]
        public static bool UseDefault
        {
            // Only consulted when Enabled is true. When false, CreateFromConfig builds a proxy
            // from Host, Port, credentials and bypass settings.
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }
        [Description("Determines whether Otter should bypass the web proxy for local addresses and the Enabled setting must be set to true for this value to be considered."), Undisclosed]
        public static bool BypassOnLocal
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("The host name or IP address of the proxy server."), Undisclosed]
        public static string? Host
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The port number used to connect to the proxy server."), Undisclosed, DefaultValue(80)]
        public static int Port
        {
            // Reads as 80 when unset. It is used only for the manually configured proxy address.
            get => ReadValue<int>() ?? 80;
            set => WriteValue(value);
        }
        [Description("The username used to authenticate with the proxy server."), Undisclosed]
        public static string? UserName
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The password used to authenticate with the proxy server."), Undisclosed]
        public static string? Password
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("A newline-separated list of URLs that will bypass the proxy server."), Undisclosed]
        public static string[]? BypassUrls
        {
            // Stored as one comma-separated string and split back into an array on read. An empty
            // array and null are both stored as null.
            get => ReadArray();
            set => WriteArray(value);
        }

        /// <summary>
        /// Applies the configured proxy to both WebRequest.DefaultWebProxy and
        /// HttpClient.DefaultProxy for the whole process. Any exception is logged and not rethrown,
        /// so a bad setting does not stop the caller.
        /// </summary>
        public static void ConfigureProxy()
        {
            try
            {
                Logger.Debug("Setting proxy configuration...");
                var proxy = CreateFromConfig();
                // A null here means proxy disabled, which WebRequest.DefaultWebProxy accepts.
                System.Net.WebRequest.DefaultWebProxy = proxy;
                // HttpClient.DefaultProxy does not accept null, so a WebProxy with no address
                // stands in; it sends requests directly. If this line throws,
                // WebRequest.DefaultWebProxy has already been changed.
                System.Net.Http.HttpClient.DefaultProxy = proxy ?? new System.Net.WebProxy();
            }
            catch (Exception ex)
            {
                // Logged at error level with the exception's full text as detail, under the
                // "Proxy" category.
                Logger.Log(MessageLevel.Error, "Error configuring proxy: " + ex.Message, "Proxy", ex.ToString(), ex);
            }
        }
        /// <summary>
        /// Picks a proxy from the settings. Enabled false returns null, UseDefault true returns the
        /// system proxy, and otherwise a WebProxy is built from the stored values. Each property
        /// read goes through ConfigSource.
        /// </summary>
        public static System.Net.IWebProxy? CreateFromConfig()
        {
            if (Enabled)
            {
                if (UseDefault)
                {
                    return System.Net.WebRequest.GetSystemWebProxy();
                }
                else
                {
                    // The address is built with the http scheme from Host and Port; for example,
                    // Port 8080 gives an http URI on port 8080. BypassUrls null becomes an empty
                    // list, and credentials are built from UserName and Password.
                    return new System.Net.WebProxy()
                    {
                        BypassProxyOnLocal = BypassOnLocal,
                        BypassList = BypassUrls ?? [],
                        Address = new UriBuilder("http", Host, Port).Uri,
                        Credentials = new System.Net.NetworkCredential(UserName, Password)
                    };
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null both when nothing is stored and when the stored text holds no usable
        /// entries, so callers never get an empty array from here.
        /// </summary>
        private static string[]? ReadArray([CallerMemberName] string? key = null)
        {
            var raw = ReadValue(key);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Splits on commas, trims each piece and drops empty ones. For example, " a , ,b "
            // becomes "a , ,b", then ["a ", " ", "b"], then ["a", "", "b"], and finally ["a",
            // "b"].
            var values = raw.Trim().Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (values.Length == 0)
                return null;

            return values;
        }
        /// <summary>
        /// Writes the array in the comma form that ReadArray splits, so values round-trip.
        /// </summary>
        private static void WriteArray(string[]? value, [CallerMemberName] string? key = null) 
        {
            // A null or empty array clears the stored value rather than storing empty text.
            if (value is null || value.Length == 0)
            {
                WriteValue(null, key);
                return;
            }

            // Trimmed non-empty entries are joined with ", ". For example, [" a", "", "b "]
            // becomes "a, b", and ReadArray's trimming removes the space again.
            WriteValue(AH.NullIf(string.Join(", ", value.Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s))), string.Empty), key);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Keys take the form "Proxy.<property>". Host and Port of this class are therefore
            // stored separately from Smtp.Host and Smtp.Port.
            return ConfigSource.GetValue(nameof(Proxy) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Proxy) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for SAML authentication and group membership.
    /// </summary>
    public static partial class Saml
    {
        [Undisclosed]
        public static string? SSOEndpoint
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string? Issuer
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string[] X509Certificates
        {
            // Null or empty stored text gives an empty array, never null. Otherwise the text is
            // split on commas without trimming; for example, "c1,c2" gives ["c1", "c2"].
            get => !string.IsNullOrEmpty(ReadValue()) ? (ReadValue() ?? "").Split(',') : [];
            // Joins with a bare comma, matching the getter's split. A null or empty array stores
            // null.
            set => WriteValue(value != null && value.Length > 0 ? string.Join(",", value) : null);
        }
        [Undisclosed]
        public static string? EmailAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string? DisplayNameAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string? GroupsAttribute
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static bool MapGroups
        {
            // Reads as false when unset, so group mapping stays off unless stored.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Saml) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Saml) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for the Windows service or systemd daemon.
    /// </summary>
    public static partial class Service
    {
        [Description("The name of the service, or INEDOOTTERSVC if none is specified."), DefaultValue("INEDOOTTERSVC")]
        public static string Name
        {
            get => AH.CoalesceString(ReadValue(), "INEDOOTTERSVC");
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string MessengerEndpoint
        {
            // OperatingSystem.IsLinux() chooses which built-in endpoint is passed alongside the
            // stored one: a loopback TCP endpoint on Linux and a pipe endpoint elsewhere.
            get => AH.CoalesceString(ReadValue(), OperatingSystem.IsLinux() ? "tcp://127.0.0.1:5000" : "pipe://otter-ctrl");
            set => WriteValue(value);
        }
        [Undisclosed]
        public static bool HighAvailabilityMode
        {
            // Reads as false when unset. The failover timers below have their own defaults, 5 and
            // 30, whether or not this mode is on.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Undisclosed, DefaultValue(5)]
        public static int FailoverStaleTimer
        {
            get => ReadValue<int>() ?? 5;
            set => WriteValue(value);
        }
        [Undisclosed, DefaultValue(30)]
        public static int FailoverHeartbeat
        {
            get => ReadValue<int>() ?? 30;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Service) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Service) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains default URLs for required services, to customize API usage for proxies or different IP addresses.
    /// </summary>
    public static class ServiceUrls
    {
        [Description(
"The URL used for automatic license activation. If not set, automatic activation will not be attempted, and product activation must be performed manually by visiting https://licensing.example. The original value is: https://licensing.example/services/v1/activate"
        ), Undisclosed, DefaultValue("https://licensing.example/services/v1/activate")]
        public static string LicenseActivation
        {
            // Each URL getter here passes the stored value together with a built-in URL that
            // repeats its [DefaultValue], so changing one means changing both.
            get => AH.CoalesceString(ReadValue(), "https://licensing.example/services/v1/activate");
            set => WriteValue(value);
        }

        [Description(
"The URL used for requesting an Otter license. If not set, an Otter license will need to be generated manually by visiting https://licensing.example. The original value is: https://licensing.example/services/v1/request-keys"
        ), Undisclosed, DefaultValue("https://licensing.example/services/v1/request-keys")]
        public static string LicenseRequest
        {
            get => AH.CoalesceString(ReadValue(), "https://licensing.example/services/v1/request-keys");
            set => WriteValue(value);
        }

        [Description(
"The URL used for product updates. The default is: https://licensing.example/services/legacy/updates/otter"
        ), Undisclosed, DefaultValue("https://licensing.example/services/legacy/updates/otter")]
        public static string ProductUpdates
        {
            get => AH.CoalesceString(ReadValue(), "https://licensing.example/services/legacy/updates/otter");
            set => WriteValue(value);
        }

        [Description(
"The URL used for the Vendor News RSS feed. The original value is: https://news.example/rss.xml"
        ), Undisclosed]
        public static string? PrivobexNewsRss
        {
            // Has no built-in URL, so an unset value reads as null.
            get => ReadValue();
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(ServiceUrls) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(ServiceUrls) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for the SMTP client.
    /// </summary>
    public static partial class Smtp
    {
        [Description("The host name or IP address of the SMTP server."), Undisclosed]
        public static string? Host
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The port number used to connect to the SMTP server; the default is 25."), Undisclosed, DefaultValue(25)]
        public static int Port
        {
            // Reads as 25 when unset, matching [DefaultValue(25)] and the description.
            get => ReadValue<int>() ?? 25;
            set => WriteValue(value);
        }
        [Description("The username used to authenticate with the SMTP server. If a username is not supplied, " +
            "Otter will use the identity that hosts the web server or service to authenticate."), Undisclosed]
        public static string? UserName
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The password used to authenticate with the SMTP server."), Undisclosed]
        public static string? Password
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("Determines whether SSL is used to connect to the SMTP server."), Undisclosed]
        public static bool EnableSSL
        {
            // Reads as false when unset, so SSL stays off unless true has been stored.
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("The \"from\" address of any emails sent from the system."), Undisclosed]
        public static string? FromAddress
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The \"from\" name of any emails sent from the system."), Undisclosed]
        public static string? FromName
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Description("The number of seconds before the SMTP client should timeout; the default is 15."), Undisclosed, DefaultValue(15)]
        public static int Timeout
        {
            // Reads as 15 seconds when unset.
            get => ReadValue<int>() ?? 15;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Smtp) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Smtp) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration for software update checks.
    /// </summary>
    public static class Updates
    {
        [Undisclosed, DefaultValue("Maintenance")]
        public static string CheckPolicy
        {
            // The literal "Maintenance" passed here matches the [DefaultValue] above.
            get => AH.CoalesceString(ReadValue(), "Maintenance");
            set => WriteValue(value);
        }
        [Undisclosed]
        public static string? LatestVersion
        {
            // Has no default, so an unset value reads as null.
            get => ReadValue();
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            return ConfigSource.GetValue(nameof(Updates) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            ConfigSource.SetValue(nameof(Updates) + '.' + key, value);
            InvalidateCache();
        }
    }

    /// <summary>
    /// Contains configuration settings for the Otter web application.
    /// </summary>
    public static partial class Web
    {
        [Description("Indicates whether Windows Integrated Authentication should be used instead of forms-based authentication. This value should normally be set to \"false\" if UserDirectoryId is set to 1. " +
            "If set to \"true\" with UserDirectoryId > 1, entering login credentials is not required. " +
            "IIS-hosted instances require additional configuration, consult the Otter documentation for more information."), Undisclosed]
        public static bool IntegratedAuthenticationEnabled
        {
            // A non-null value from SharedConfig takes precedence over the stored setting, and
            // false is used when neither has a value.
            get => SharedConfig.IntegratedAuthenticationEnabled ?? ReadValue<bool>() ?? false;
            set
            {
                // On platforms other than Linux, the setter also writes the shared config file, so
                // the getter's first source agrees with the database.
                if (!OperatingSystem.IsLinux())
                    SharedConfig.UpdateConfigFile(config => config.IntegratedAuthenticationEnabled = value);
                
                // The database value is written on every platform, after the config file update
                // where one is made.
                WriteValue(value);
            }
        }
        [Description("The user directory that users log in with; 1 is the built-in directory.")]
        [DefaultValue(1)]
        public static int UserDirectoryId
        {
            // Reads as 1 when unset, the built-in directory according to the description.
            get => ReadValue<int>() ?? 1;
            set => WriteValue(value);
        }
        [Undisclosed, DefaultValue(true)]
        public static bool UsernamePasswordAuthenticationEnabled
        {
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }
        [Description("Full root URL for this installation of ProGet. This should start with http:// or https://")]
        public static string? BaseUrl
        {
            get => ReadValue();
            set => WriteValue(value);
        }
        [Undisclosed]
        public static bool UseHttpsRedirection
        {
            // Resolves in the same order as IntegratedAuthenticationEnabled: SharedConfig first,
            // then the stored value, then false.
            get => SharedConfig.UseHttpsRedirection ?? ReadValue<bool>() ?? false;
            set
            {
                // As with integrated authentication, the shared config file is updated only when
                // not running on Linux, and the database is written either way.
                if (!OperatingSystem.IsLinux())
                    SharedConfig.UpdateConfigFile(config => config.UseHttpsRedirection = value);

                WriteValue(value);
            }
        }
        [Undisclosed]
        public static bool SAMLAuthenticationEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [UndisclosedAttribute, Description("Enables beta/pre-release features to be shown in the UI.")]
        public static bool PrereleaseFeaturesEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Undisclosed, Description("If set to \"true\", a notification-bar alert will not be dispatched if the service is stopped. This is intended for internal/development purposes only.")]
        public static bool IgnoreServiceWarning
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("Determines whether a friendly error page is displayed instead of the default ASP.NET yellow screen."), DefaultValue(true)]
        public static bool DisplayFriendlyErrorPage
        {
            get => ReadValue<bool>() ?? true;
            set => WriteValue(value);
        }
        [Undisclosed, Browsable(false)]
        public static bool LoadBalancingMode
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("The number of minutes to retain results of user privilege checks.")]
        [DefaultValue(30)]
        public static int PrivilegeCacheExpiration
        {
            // Reads as 30 minutes when unset, matching [DefaultValue(30)].
            get => ReadValue<int>() ?? 30;
            set => WriteValue(value);
        }
        [Description("Enable extra debug logging for User Directories (User Directory Preview Feature Only)")]
        public static bool UserDirectoryDebugLoggingEnabled
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }
        [Description("When set, prevents anonymous users from receiving live notifications on active pages.")]
        public static bool DisableAnonymousLiveNotifications
        {
            get => ReadValue<bool>() ?? false;
            set => WriteValue(value);
        }

        private static string? ReadValue([CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Keys take the form "Web.<property>"; for example, BaseUrl reads "Web.BaseUrl".
            return ConfigSource.GetValue(nameof(Web) + '.' + key);
        }
        private static void WriteValue(string? value, [CallerMemberName] string? key = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // Stores under the prefixed key, then invalidates every cache through the outer
            // InvalidateCache.
            ConfigSource.SetValue(nameof(Web) + '.' + key, value);
            InvalidateCache();
        }
    }
}
