/*
 * Builds the Otter process's settings from three sources and keeps them in static properties that
 * other code reads after Initialize runs. Environment variables win first, then an App_ or Web_
 * appSettings override file next to the binaries for some values, then the shared XML config file
 * in a per-OS folder. Initialize fills every property in a fixed order and sets a flag, so later
 * calls do nothing unless force is passed. Other public methods change the config file or Linux
 * marker files for the PostgreSQL switch. Those changes only show up in the properties after the
 * next forced Initialize, except for the fields AddPostgreSqlConnection sets directly.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.Configuration;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.DbUpdater;
using Privobex.IO;
using Privobex.Security;
using Microsoft.Data.SqlClient;

namespace Privobex.Otter;

public static partial class SharedConfig
{
    private const string CurrentProduct = "Otter";

    /// <summary>
    /// Set only at the end of Initialize, so if a step throws, the next call starts over from the
    /// beginning.
    /// </summary>
    private static bool initialized = false;

    public static string? ConnectionString { get; private set; }
    public static string? PostgresConnectionString { get; private set; }
    public static bool? IntegratedAuthenticationEnabled { get; private set; }
    public static bool? UseHttpsRedirection { get; private set; }
    public static bool? EnableRequestLogging { get; private set; }
    public static string? RequestLoggingDirectory { get; private set; }
    public static IReadOnlyList<string>? WebServerUrls { get; private set; }
    public static IReadOnlyList<WebServerUrlInfo>? WebServerUrls23 { get; private set; }
    public static PrivobexProductCertificateConfiguration? WebServerCertificate { get; private set; }
    public static string ConfigurationFilePath => Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
    /// <summary>
    /// True only when PostgreSQL is on and the connection string contains both the loopback host
    /// and port substrings. This is a plain substring test, so it depends on how the string is
    /// written. The null-forgiving operator works because this code assumes
    /// PostgresConnectionString is set whenever PostgresEnabled is true.
    /// </summary>
    public static bool EmbeddedDatabaseEnabled => PostgresEnabled && PostgresConnectionString!.Contains("=127.0.0.1") && PostgresConnectionString.Contains("=5728");
    public static bool PostgresEnabled { get; private set; }

    /// <summary>
    /// An explicit directory from REQUEST_LOGGING_DIRECTORY or the config file wins. Otherwise the
    /// path is fixed on Linux, and on other systems it is an Otter\Logs folder under the common
    /// application data folder.
    /// </summary>
    public static string GetRequestLoggingDirectory() => RequestLoggingDirectory ?? (OperatingSystem.IsLinux() ? "/var/otter/logs" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CurrentProduct, "Logs"));

    public static void Initialize(bool force = false)
    {
        if (!initialized || force)
        {
            var configFile = LoadConfigFile();

            // Decides in three steps: an explicit PostgresEnabled in the file, then inference from
            // connection strings, then the Linux marker file. It reads the static connection
            // string properties, so it must run after those two assignments below.
            static bool getIsPostgresEnabled(PrivobexProductConfigurationFile? configFile)
            {
                if (configFile?.PostgresEnabled is bool configIsEnabled)
                    return configIsEnabled;

                // if only a PostgreSQL connection string is set, assume they want to use PG
                if (!string.IsNullOrWhiteSpace(PostgresConnectionString) && string.IsNullOrWhiteSpace(ConnectionString))
                    return true;

                // fall back to the marker file.
                return OperatingSystem.IsLinux() && File.Exists("/var/otter/database/.preferpgsql");
            }

            var appConfigOverride = ReadOverrideFile();

            // Precedence is environment, then override file, then config file. Only the chosen
            // string is normalized by ProcessConnectionString, and blank input becomes null.
            ConnectionString = ProcessConnectionString(
                ReadConnectionString()
                ?? appConfigOverride?.ConnectionString
                ?? configFile?.ConnectionString
            );

            // The override file has no PostgreSQL entry, so only the environment, marker file and
            // config file count here.
            PostgresConnectionString = ReadPostgresConnectionString()
                ?? configFile?.PostgresConnectionString;

            // This must stay after both connection string assignments, because the local function
            // reads them to infer intent.
            PostgresEnabled = getIsPostgresEnabled(configFile);

            // If nothing sets URLs, a single HTTP listener on all hosts at port 8626 is used.
            WebServerUrls = ReadUrls() ?? appConfigOverride?.Prefixes ?? configFile?.WebServerUrls ?? ["http://*:8626/"];
            // Entries the URL pattern rejects are dropped silently, so this list can be shorter
            // than WebServerUrls, or even empty.
            WebServerUrls23 = ProcessUrls(WebServerUrls).ToList();
            // An environment certificate only counts if SSL_CERT_FILE is set. Otherwise the whole
            // config-file certificate entry is used.
            WebServerCertificate = ReadServerEndpoint() ?? configFile?.WebServerCertificate;
            IntegratedAuthenticationEnabled = ReadIntegratedAuthenticationEnabled() ?? configFile?.IntegratedAuthenticationEnabled;
            UseHttpsRedirection = ReadUseHttpsRedirection() ?? configFile?.UseHttpsRedirection;
            EnableRequestLogging = ReadEnableRequestLogging() ?? configFile?.EnableRequestLogging;
            RequestLoggingDirectory = ReadRequestLoggingDirectory() ?? configFile?.RequestLoggingDirectory;

            // A key taken from the environment wins over the config file's.
            var encryptionKey = ReadEncryptionKey() ?? configFile?.EncryptionKey;
            // Runs on every Initialize, so a forced reload can replace Encrypter.Default.
            ConfigureEncryption(encryptionKey);

            initialized = true;
        }
    }

    /// <summary>
    /// Updates the shared configuration file for Otter.
    /// </summary>
    /// <param name="updateAction">The action to execute on the config.</param>
    /// <exception cref="FileNotFoundException">
    /// Thrown when the shared configuration file cannot be loaded.
    /// </exception>
    public static void UpdateConfigFile(Action<PrivobexProductConfigurationFile> updateAction)
    {
        Logger.Debug($"Attempting to update shared configuration for {CurrentProduct}.");
        var loadedDoc = LoadConfigFile() ?? throw new FileNotFoundException(
            message: $"Cannot load shared configuration for {CurrentProduct}."
        );
        Logger.Debug("Updating shared configuration.");
        // The action changes the copy just loaded from disk, not the static properties. The caller
        // must run Initialize(force: true) to see the changes.
        updateAction(loadedDoc);
        var configFilePath = Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
        Logger.Debug($"Saving changes to {configFilePath}.");
        loadedDoc.Save(configFilePath);
    }
    private static PrivobexProductConfigurationFile? LoadConfigFile()
    {
        Logger.Debug($"Attempting to use shared configuration for {CurrentProduct}.");
        var configurationFilePath = Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
        // A null result means there is no file. Callers such as Initialize then fall back to
        // environment values and built-in defaults.
        var privobexProductConfigurationFile = PrivobexProductConfigurationFile.Load(configurationFilePath);
        if (privobexProductConfigurationFile is not null)
        {
            Logger.Debug($"Shared configuration file loaded from {configurationFilePath}.");
        }
        else
        {
            Logger.Debug($"Shared configuration file not found at {configurationFilePath}.");
        }
        return privobexProductConfigurationFile;
    }

    private static void ConfigureEncryption(string? key)
    {
        // A key of any length other than 32 characters gets the same plain-text warning as a
        // missing key, and Encrypter.Default is left as it was.
        if (!string.IsNullOrWhiteSpace(key) && key.Length == 32)
        {
            try
            {
                // A key that fails to parse only logs a warning, so startup goes on without
                // encryption being set.
                Encrypter.Default = new Encrypter(null, AH.ParseHex(key));
            }
            catch (Exception ex)
            {
                Logger.Warning("Could not set encryption key: " + ex.Message);
            }
        }
        else
        {
            Logger.Warning("No encryption key is configured. Credentials will be stored in plain text.");
        }
    }

    private static string[]? ReadUrls()
    {
        var urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        return !string.IsNullOrWhiteSpace(urls) ? urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null;
    }
    private static IEnumerable<WebServerUrlInfo> ProcessUrls(IEnumerable<string>? urls)
    {
        foreach (var url in urls ?? [])
        {
            // The Url in each result keeps the original string exactly, and only matches are
            // yielded.
            if (WebServerUrlInfo.TryParse(url, out var urlInfo))
                yield return urlInfo;
        }
    }

    private static PrivobexProductCertificateConfiguration? ReadServerEndpoint()
    {
        // Relative cert and key paths are resolved against this folder only on Linux. On other
        // systems they stay relative to the working directory.
        var sslDirectory = "/var/otter/ssl";
        var cfg = new PrivobexProductCertificateConfiguration();

        // cert file
        var certFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
        if (!string.IsNullOrWhiteSpace(certFile))
        {
            cfg.CertFile = certFile.Trim();
            if (OperatingSystem.IsLinux() && !cfg.CertFile.StartsWith("/"))
            {
                cfg.CertFile = PathEx.Combine(sslDirectory, cfg.CertFile);
            }
        }

        // key file
        var keyFile = Environment.GetEnvironmentVariable("SSL_KEY_FILE");
        if (!string.IsNullOrWhiteSpace(keyFile))
        {
            cfg.KeyFile = keyFile.Trim();
            if (OperatingSystem.IsLinux() && !cfg.KeyFile.StartsWith("/"))
            {
                cfg.KeyFile = PathEx.Combine(sslDirectory, cfg.KeyFile);
            }
        }

        // password
        var certPasswd = Environment.GetEnvironmentVariable("SSL_PASSWORD");
        if (!string.IsNullOrWhiteSpace(certPasswd))
        {
            cfg.Password = certPasswd.Trim();
        }

        // allow invalid
        var allowInvalid = Environment.GetEnvironmentVariable("SSL_ALLOW_INVALID");
        if (!string.IsNullOrWhiteSpace(allowInvalid))
        {
            // A value that is set but cannot be parsed, such as "yes", turns into false rather
            // than being ignored.
            cfg.AllowInvalid = bool.TryParse(allowInvalid, out var b) && b;
        }

        // The key file, password and AllowInvalid settings are thrown away unless a cert file is
        // also given.
        if (cfg.CertFile is not null)
            return cfg;

        return null;
    }

    public static void AddPostgreSqlConnection(string connectionString, bool enable = false)
    {
        var configFilePath = Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
        if (File.Exists(configFilePath))
        {
            var xdoc = XDocument.Load(configFilePath);
            // The file is edited as raw XML so that elements this method does not touch keep their
            // order and content.
            var el = xdoc.Root!.Element("PostgresConnectionString");
            if (el is not null)
            {
                el.Value = connectionString;
            }
            else if (xdoc.Root.Element("ConnectionString") is not XElement c)
            {
                xdoc.Root.AddFirst(new XElement("PostgresConnectionString", connectionString));
            }
            else
            {
                c.AddAfterSelf(new XElement("PostgresConnectionString", connectionString));
            }

            xdoc.Save(configFilePath);
        }
        else if (OperatingSystem.IsLinux())
        {
            // Linux installs without a config file keep the string in this file, which
            // ReadPostgresConnectionString reads as its last fallback.
            File.WriteAllText("/var/otter/database/.pgsqlconn", connectionString, PrivobexLib.UTF8Encoding);
        }
        else
        {
            throw new NotSupportedException("Configuration file is required if not running on Linux.");
        }

        // The in-memory value changes at once, but PostgresEnabled is only raised, never lowered,
        // so enable: false leaves the current state as it is.
        PostgresConnectionString = connectionString;

        if (enable)
        {
            PostgresEnabled = true;
        }
    }
    public static void DisableSqlServer()
    {
        var configFilePath = Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
        if (File.Exists(configFilePath))
        {
            var xdoc = XDocument.Load(configFilePath);
            // Marks PostgreSQL as preferred by setting an attribute on the existing
            // PostgresConnectionString element. The in-memory PostgresEnabled stays the same until
            // the next forced Initialize.
            xdoc.Root!.Element("PostgresConnectionString")!.SetAttributeValue("Enabled", true);
            xdoc.Save(configFilePath);
        }
        else if (OperatingSystem.IsLinux())
        {
            // Creates the empty marker file that getIsPostgresEnabled checks on Linux when neither
            // the config file nor the connection strings decide.
            File.WriteAllBytes("/var/otter/database/.preferpgsql", Array.Empty<byte>());
        }
        else
        {
            throw new NotSupportedException("Configuration file is required if not running on Linux.");
        }
    }
    public static void EnableSqlServer()
    {
        var configFilePath = Path.Combine(GetSharedConfigFolderPath(), CurrentProduct + ".config");
        if (File.Exists(configFilePath))
        {
            var xdoc = XDocument.Load(configFilePath);
            // Mirrors DisableSqlServer: the same attribute is set to false instead of true.
            xdoc.Root!.Element("PostgresConnectionString")!.SetAttributeValue("Enabled", false);
            xdoc.Save(configFilePath);
        }
        else if (OperatingSystem.IsLinux())
        {
            // Removing the marker means the Linux fallback in getIsPostgresEnabled returns false
            // again.
            File.Delete("/var/otter/database/.preferpgsql");
        }
        else
        {
            throw new NotSupportedException("Configuration file is required if not running on Linux.");
        }
    }

    private static string? ProcessConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        // This runs before the builder, so the encryption default is applied to the raw text
        // before it is parsed and serialized again.
        connectionString = PrivobexSqlUtil.EnsureRequireEncryptionDefaultsToFalse(connectionString);

        var builder = new SqlConnectionStringBuilder(connectionString);
        // Raises the pool limit to at least 1000. A string with Max Pool Size=100 comes out with
        // 1000, while 2000 stays as it is. The returned text is the builder's own form, not the
        // input text.
        if (builder.MaxPoolSize < 1000)
        {
            builder.MaxPoolSize = 1000;
        }

        return builder.ToString();
    }
    private static string? ReadConnectionString()
    {
        // A set OTTER_SQL_CONNECTION_STRING always wins, and the _FILE variable is not read.
        var connectionString = Environment.GetEnvironmentVariable("OTTER_SQL_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            return connectionString.Trim();
        }

        var fileName = Environment.GetEnvironmentVariable("OTTER_SQL_CONNECTION_STRING_FILE")?.Trim();
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                using var reader = File.OpenText(fileName);
                string? line;
                // Only the first non-blank line counts. Any later lines are ignored.
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        return line.Trim();
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }
    private static string? ReadPostgresConnectionString()
    {
        // POSTGRES_CONNECTION_STRING is checked before the Otter-prefixed name, so it wins if both
        // are set.
        var postgresConnectionString = Environment.GetEnvironmentVariable("POSTGRES_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(postgresConnectionString))
        {
            return postgresConnectionString.Trim();
        }

        postgresConnectionString = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING");
        if (!string.IsNullOrWhiteSpace(postgresConnectionString))
        {
            return postgresConnectionString.Trim();
        }

        var fileName = Environment.GetEnvironmentVariable("OTTER_POSTGRES_CONNECTION_STRING_FILE");
        postgresConnectionString = ReadFromFile(fileName);
        // The Linux fallback file is read only when the variable-named file gives nothing, whether
        // it is unset, unreadable or has only blank lines.
        if (postgresConnectionString is null && OperatingSystem.IsLinux())
        {
            postgresConnectionString = ReadFromFile("/var/otter/database/.pgsqlconn");
        }

        return postgresConnectionString;
    }
    /// <summary>
    /// Shared helper for ReadPostgresConnectionString. It trims the path, returns the first
    /// non-blank trimmed line, and returns null for a blank name, an empty file or any exception.
    /// </summary>
    private static string? ReadFromFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return null;

        try
        {
            using var reader = File.OpenText(fileName.Trim());
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    return line.Trim();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? ReadEncryptionKey()
    {
        // The same lookup order as the SQL connection string: the variable itself, then the first
        // non-blank line of the file named in the _FILE variable.
        var key = Environment.GetEnvironmentVariable("OTTER_ENCRYPTION_KEY");
        if (!string.IsNullOrWhiteSpace(key))
        {
            return key.Trim();
        }

        var fileName = Environment.GetEnvironmentVariable("OTTER_ENCRYPTION_KEY_FILE")?.Trim();
        if (!string.IsNullOrEmpty(fileName))
        {
            try
            {
                using var reader = File.OpenText(fileName);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        return line.Trim();
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private static bool? ReadIntegratedAuthenticationEnabled()
    {
        var windowsAuthEnabled = Environment.GetEnvironmentVariable("OTTER_INTEGRATED_AUTHENTICATION");
        // Blank or unset gives null, so the config file value is used. Any other text that is not
        // "true" in any casing gives false.
        return !string.IsNullOrWhiteSpace(windowsAuthEnabled) ? bool.TryParse(windowsAuthEnabled, out var b) && b : default(bool?);
    }
    private static bool? ReadUseHttpsRedirection()
    {
        var useHttpsRedirection = Environment.GetEnvironmentVariable("OTTER_USE_HTTPS_REDIRECTION");
        return !string.IsNullOrWhiteSpace(useHttpsRedirection) ? bool.TryParse(useHttpsRedirection, out var b) && b : default(bool?);
    }

    private static bool? ReadEnableRequestLogging()
    {
        var enableRequestLogging = Environment.GetEnvironmentVariable("ENABLE_REQUEST_LOGGING");
        // Like the other boolean readers: null only when unset or blank, otherwise the parsed
        // value, with unparsable text turned into false.
        return !string.IsNullOrWhiteSpace(enableRequestLogging) ? bool.TryParse(enableRequestLogging, out var b) && b : default(bool?);
    }

    private static string? ReadRequestLoggingDirectory()
    {
        var requestLoggingDirectory = Environment.GetEnvironmentVariable("REQUEST_LOGGING_DIRECTORY");
        // Unlike the other readers, this value is not trimmed.
        return string.IsNullOrWhiteSpace(requestLoggingDirectory) ? null : requestLoggingDirectory;
    }

    private static string GetSharedConfigFolderPath()
    {
        // The folder is fixed on Linux and under common application data elsewhere. Every config
        // file path in this class is built from this folder.
        return OperatingSystem.IsLinux()
            ? "/etc/privobex"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Privobex", "SharedConfig");
    }

    private static AppConfigOverride? ReadOverrideFile()
    {
        // The App_ file is checked first. The Web_ file is only used when the App_ file does not
        // exist, so the two are never merged.
        var overridePath = Path.Combine(AppContext.BaseDirectory, "App_appSettings.config");
        if (!File.Exists(overridePath))
        {
            overridePath = Path.Combine(AppContext.BaseDirectory, "Web_appSettings.config");
            if (!File.Exists(overridePath))
                return null;
        }

        var xdoc = XDocument.Load(overridePath);
        string? getValueOrDefault(string keyName)
        {
            // Key names are matched case-insensitively, and the first matching add element wins.
            var el = xdoc.Root!.Elements("add").FirstOrDefault(k => string.Equals((string?)k.Attribute("key"), keyName, StringComparison.OrdinalIgnoreCase));
            return el is not null ? AH.NullIf((string?)el.Attribute("value"), string.Empty) : null;
        }

        return new AppConfigOverride(
            ConnectionString: getValueOrDefault("PrivobexLib.DbConnectionString"),
            IntegratedWebServerEnabled: bool.TryParse(getValueOrDefault("IntegratedWebServer.Enabled"), out var intWebServerEnabled) ? intWebServerEnabled : default(bool?),
            Prefixes: getValueOrDefault("IntegratedWebServer.Prefixes")?.Split(';', StringSplitOptions.TrimEntries)
        );
    }

    /// <summary>
    /// Builds a certificate in three ways tried in order: a file path, a store thumbprint, then a
    /// store subject. A file path, when present, means the store is never checked. Any exception
    /// along the way gives null instead of being passed up.
    /// </summary>
    public static X509Certificate2? LoadCertificate(this PrivobexProductCertificateConfiguration config)
    {
        if (config is null)
        {
            return null;
        }
        if (!string.IsNullOrWhiteSpace(config.CertFile))
        {
            try
            {
                // The check is case-sensitive, so a ".PEM" file goes to the non-PEM branch.
                if (config.CertFile.EndsWith(".pem"))
                {
                    // The certificate built from the PEM file is disposed after the export. Only
                    // the reloaded PKCS#12 copy is returned.
                    using var cert = string.IsNullOrWhiteSpace(config.Password) ? X509Certificate2.CreateFromPemFile(config.CertFile, config.KeyFile) : X509Certificate2.CreateFromEncryptedPemFile(config.CertFile, config.Password, config.KeyFile);
                    // necessary for https: https://github.com/dotnet/runtime/issues/23749#issuecomment-485687642
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);

                }
                else
                {
                    // Without a password the file is loaded as a plain certificate. With one it is
                    // loaded as PKCS#12 using that password.
                    return string.IsNullOrWhiteSpace(config.Password) ? X509CertificateLoader.LoadCertificateFromFile(config.CertFile) : X509CertificateLoader.LoadPkcs12FromFile(config.CertFile, config.Password);
                }
            }
            catch
            {
                return null;
            }
        }
        else
        {
            // When a thumbprint is set, this branch always returns, so Subject is only tried when
            // Thumbprint is blank.
            if (!string.IsNullOrWhiteSpace(config.Thumbprint))
            {
                try
                {
                    using var store = new X509Store(config.Store, config.Location);
                    store.Open(OpenFlags.OpenExistingOnly);
                    // in case of multiple certs with the same thumbprint, use the latest (in the future) cert
                    return store.Certificates.Where(c => c.Thumbprint.Equals(config.Thumbprint, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.NotAfter).FirstOrDefault();
                }
                catch
                {
                    return null;
                }
            }

            // no thumbprint, try the subject
            if (!string.IsNullOrWhiteSpace(config.Subject))
            {
                try
                {
                    using var store = new X509Store(config.Store, config.Location);
                    store.Open(OpenFlags.ReadOnly);
                    // in case of multiple certs with the same subject, use the latest (in the future) cert
                    return store.Certificates.Where(c => c.GetNameInfo(X509NameType.SimpleName, false).Equals(config.Subject, StringComparison.OrdinalIgnoreCase)).OrderByDescending(c => c.NotAfter).FirstOrDefault();
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// IntegratedWebServerEnabled is parsed from the override file and kept here alongside the
    /// connection string and prefixes.
    /// </summary>
    private sealed record AppConfigOverride(
        string? ConnectionString,
        bool? IntegratedWebServerEnabled,
        string[]? Prefixes
    );

    public sealed partial record WebServerUrlInfo(
        string Url,
        bool IsHttps,
        string HostName,
        int Port
    )
    {
        [GeneratedRegex(/*lang=regex*/ @"^(?<scheme>https?)://(?<host>[^:]+):(?<port>\d+)/?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled, "en-US")]
        private static partial Regex UrlRegex();
        public static bool TryParse(string maybeUrl, out WebServerUrlInfo info)
        {
            var match = UrlRegex().Match(maybeUrl);
            if (match.Success)
            {
                info = new WebServerUrlInfo(
                    Url: maybeUrl,
                    IsHttps: match.Groups["scheme"].Value.Length == 5,
                    HostName: match.Groups["host"].Value,
                    Port: int.Parse(match.Groups["port"].Value)
                );
                return true;
            }

            // A failed match leaves info as null despite its non-nullable type, so callers must
            // check the return value first.
            info = null!;
            return false;
        }
    }
}
