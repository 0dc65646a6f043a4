/*
 * Defines the root command and the startup path shared by all subcommands. Main sets library-wide
 * application info, routes one special first argument straight to the SQL update console host,
 * initializes shared configuration, and then parses the rewritten arguments.
 * UpdateDatabaseSchemaAsync has two paths. When no connection string exists, it bootstraps an
 * embedded PostgreSQL database and returns 1000. Otherwise it compares the stored schema version
 * with the assembly version and runs the matching update script package. CreateHostBuilder
 * supplies the platform host used by the run command, and the nested types cover service security
 * and the optional initial configuration file.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ConsoleMan;
using Privobex.Diagnostics;
using Privobex.DbUpdater;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Embedded;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Serialization;
using Privobex.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using Npgsql;
using Quartz;


namespace Privobex.Otter.Service;

public sealed partial class Program : IConsoleCommandContainer
{
    public static string Name => "otter";
    public static string Description => "Hosts the Otter service and performs various operations.";

    /// <summary>
    /// Install and uninstall are registered only on Windows, so on other platforms those command
    /// names are not recognized.
    /// </summary>
    public static void Configure(ICommandBuilder builder)
    {
        builder
            .WithCommand<RunCommand>()
            .WithCommand<ResetAdminPasswordCommand>()
            .WithCommand<UpgradeDbCommand>()
            .WithCommand<DatabaseCommand>();

        if (OperatingSystem.IsWindows())
            builder
                .WithCommand<InstallCommand>()
                .WithCommand<UninstallCommand>();
    }

    public static async Task<int> Main(string[] args)
    {
        // These are set first so that library code running during startup can read the application
        // name and version.
        PrivobexLib.ApplicationName = "Otter";
        PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version;

        // A first argument of 'inedosql' hands the remaining arguments directly to the update
        // console host, skipping shared configuration and command parsing. The schema update below
        // calls the same host with an 'update' argument list.
        if (args.Length > 0 && args[0] == "inedosql")
        {
            return await ConsoleHost.RunAsync(args.Skip(1));
        }

        SharedConfig.Initialize(force: false);

        return await Command.Create<Program>().ExecuteAsync(FixLegacyArguments(args));
    }

    private static HostApplicationBuilder CreateHostBuilder()
    {
        // An empty argument array keeps the host from reading the command-line arguments, which
        // belong to the command parser.
        var builder = Host.CreateApplicationBuilder([]);

        if (OperatingSystem.IsWindows())
        {
            builder.Services.AddWindowsService();
        }
        else if (OperatingSystem.IsLinux())
        {
            builder.Services.AddSystemd();
        }
        else
        {
            // Only Windows and Linux get a service lifetime; any other platform throws before a
            // host is built.
            throw new PlatformNotSupportedException("Otter is not supported on this platform.");
        }

        return builder;
    }

    /// <summary>
    /// Rewrites old slash-style arguments into the current option syntax. For example, ["/s",
    /// "/supervisorPid=42", "webonly"] becomes ["run", "-s", "--supervisorPid=42",
    /// "--mode=webonly"]. "/s" is matched case-insensitively, but the three mode words match only
    /// in lowercase. When nothing changed, the original array instance is returned.
    /// </summary>
    private static string[] FixLegacyArguments(string[] args)
    {
        // The capacity leaves room for the 'run' that may be inserted at the front.
        var fixedArgs = new List<string>(args.Length + 1);
        bool anyFix = false;
        bool foundRunArg = false;

        foreach (var arg in args)
        {
            if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase))
            {
                fixedArgs.Add("-s");
                anyFix = true;
                // A '/s' implies the run command, so it is remembered for the insertion after the
                // loop.
                foundRunArg = true;
            }
            else if (LegacyArgumentRegex() is var m && m.Match(arg) is { Success: true } match)
            {
                // Group 1 holds the letters after the slash and group 2 everything after the first
                // '=', so '/urls=a=b' becomes '--urls=a=b'.
                fixedArgs.Add($"--{match.Groups[1].ValueSpan}={match.Groups[2].ValueSpan}");
                anyFix = true;
            }
            else if (arg is "serviceonly" or "webonly" or "both")
            {
                fixedArgs.Add("--mode=" + arg);
                anyFix = true;
            }
            else
            {
                fixedArgs.Add(arg);
            }
        }

        // 'run' is prepended only when a '/s' was seen and no argument is already 'run' in any
        // casing, so 'run /s' does not end up with two.
        if (foundRunArg && !fixedArgs.Contains("run", StringComparer.OrdinalIgnoreCase))
        {
            fixedArgs.Insert(0, "run");
            anyFix = true;
        }

        return anyFix ? [.. fixedArgs] : args;
    }

    /// <summary>
    /// The pattern is anchored at both ends with \A and \z. The name must be letters only, and the
    /// value may be empty, so '/mode=' becomes '--mode='. ExplicitCapture keeps only the two named
    /// groups.
    /// </summary>
    [GeneratedRegex("""\A/(?<1>[a-zA-Z]+)=(?<2>.*)\z""", RegexOptions.ExplicitCapture)]
    private static partial Regex LegacyArgumentRegex();

    /// <summary>
    /// Returns 1000 after bootstrapping a new embedded database. Returns -1 when the bootstrap
    /// fails or when an existing embedded database has no connection string. Returns 0 when the
    /// stored version already equals the assembly version, and otherwise the update tool's result.
    /// </summary>
    private static async Task<int> UpdateDatabaseSchemaAsync()
    {
        // Neither connection string being set means there is no configured database, so the
        // embedded one is created here unless its data already exists.
        if (string.IsNullOrEmpty(SharedConfig.ConnectionString) && string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            if (EmbeddedDatabaseMan.IsConfigured)
            {
                await Console.Error.WriteLineAsync("Embedded database has already been created but no connection string is available.");
                return -1;
            }

            Console.WriteLine("Initializing embedded database...");
            var res = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
            // A failed initialization writes the exit code and every captured output line of the
            // initializing process to standard error.
            if (!res.Succeeded)
            {
                await Console.Error.WriteLineAsync($"Initialization failed with exit code {res.ProcessOutput.ExitCode}.");
                foreach (var line in res.ProcessOutput.Lines)
                    await Console.Error.WriteLineAsync(line.Text);
                return -1;
            }

            Console.WriteLine("Embedded database initialized.");

            Console.WriteLine("Starting embedded database...");
            var startResult = await EmbeddedDatabaseMan.StartDatabaseAsync();
            if (startResult.ExitCode != 0)
            {
                await Console.Error.WriteLineAsync($"Embedded database failed to start with exit code {startResult.ExitCode}.");
                foreach (var line in startResult.Lines)
                    await Console.Error.WriteLineAsync(line.Text);
                return -1;
            }

            Console.WriteLine("Embedded database is online.");

            Console.WriteLine("Creating otter database...");
            try
            {
                // The connection string from initialization is used unchanged here; only the copy
                // built below is pointed at the otter database.
                await EmbeddedDatabaseMan.CreateOtterDatabaseAsync(res.ConnectionString);
            }
            catch (Exception ex)
            {
                await Console.Error.WriteLineAsync("Failed to create otter database: " + ex.Message);
                return -1;
            }

            // Host, credentials and other settings from initialization are kept; only the database
            // name becomes 'otter'.
            var connString = new NpgsqlConnectionStringBuilder(res.ConnectionString)
            {
                Database = "otter"
            }.ToString();

            // Registering the connection in shared configuration makes PostgresConnectionString
            // available to the schema update below and to later starts, which then take the
            // version-comparison path.
            SharedConfig.AddPostgreSqlConnection(connString, false);

            Console.WriteLine("Initializing database schema...");
            // A schema failure is reported, but it does not stop the configuration step or change
            // the returned value.
            if (await ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + SharedConfig.PostgresConnectionString]) != 0)
            {
                await Console.Error.WriteLineAsync("Database schema failed to initialize.");
            }
            else
            {
                Console.WriteLine("Database schema initialized.");
            }

            // The initial configuration file is looked for in the parent directory of the embedded
            // data directory. An absent file or a JSON null leaves configuration untouched.
            var initConfigPath = Path.Combine(Path.GetDirectoryName(EmbeddedDatabaseMan.DataDirectory)!, ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using var stream = File.OpenRead(initConfigPath);
                if (JsonSerializer.Deserialize(stream, InitConfigJsonContext.Default.InitConfig) is { } config)
                {
                    Console.WriteLine("Initializing configuration values...");
                    // Values are written over a direct connection to the new database, with one
                    // stored procedure call per non-empty value through SetIfNotEmpty.
                    using var conn = new NpgsqlConnection(connString);
                    await conn.OpenAsync();

                    SetIfNotEmpty("Extensions.ExtensionsPath", config.ExtensionsPath, conn);
                    SetIfNotEmpty("Extensions.CommonCachePath", config.ExtensionsCommonCachePath, conn);
                    SetIfNotEmpty("Extensions.BuiltInExtensionsPath", config.BuiltInExtensionsPath, conn);
                    SetIfNotEmpty("Execution.DefaultWorkingDirectory", config.ExecutionsTempPath, conn);

                    Console.WriteLine("Configuration values written.");
                }
            }

            // 1000 tells RunAsync that the database was just created, so the worker returns
            // instead of starting services.
            return 1000;
        }

        Console.WriteLine($"Otter version is {typeof(Program).Assembly.GetName().Version}.");
        // A null version, from a missing or unreadable stored value or a failed query, never
        // equals the assembly version, so in that case the update always runs.
        var currentVersion = GetCurrentSchemaVersion();
        Console.WriteLine("Current DB schema version is " + (currentVersion?.ToString() ?? "unknown") + ".");
        if (currentVersion == typeof(Program).Assembly.GetName().Version)
            return 0;

        Console.WriteLine("Updating database schema...");

        int result;
        // The non-PostgreSQL path uses the SqlScripts package with no platform argument; the
        // PostgreSQL path adds --platform=pgsql.
        if (!SharedConfig.PostgresEnabled)
        {
            result = await ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScripts.zip"), "--connection-string=" + SharedConfig.ConnectionString]);
        }
        else
        {
            result = await ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + SharedConfig.PostgresConnectionString]);
        }

        // The stored version advances only on success, so a failed update is attempted again on
        // the next start.
        if (result == 0)
            OtterConfig.Diagnostics.DbVersion = typeof(Program).Assembly.GetName().Version!.ToString();

        // On Windows without PostgreSQL, the same initial values are read from the common
        // application data folder. Each is applied only where the current setting is still empty.
        if (OperatingSystem.IsWindows() && !SharedConfig.PostgresEnabled)
        {
            var initConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Otter", ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using var stream = File.OpenRead(initConfigPath);
                if (JsonSerializer.Deserialize(stream, InitConfigJsonContext.Default.InitConfig) is { } config)
                {
                    Console.WriteLine("Initializing configuration values...");
                    if (!string.IsNullOrEmpty(config.ExtensionsPath) && string.IsNullOrEmpty(OtterConfig.Extensions.ExtensionsPath))
                        OtterConfig.Extensions.ExtensionsPath = config.ExtensionsPath;
                    if (!string.IsNullOrEmpty(config.ExtensionsCommonCachePath) && string.IsNullOrEmpty(OtterConfig.Extensions.CommonCachePath))
                        OtterConfig.Extensions.CommonCachePath = config.ExtensionsCommonCachePath;
                    if (!string.IsNullOrEmpty(config.BuiltInExtensionsPath) && string.IsNullOrEmpty(OtterConfig.Extensions.BuiltInExtensionsPath))
                        OtterConfig.Extensions.BuiltInExtensionsPath = config.BuiltInExtensionsPath;
                    // For the working directory, emptiness is checked by reading the raw
                    // configuration value from the database rather than through the settings
                    // property.
                    if (!string.IsNullOrEmpty(config.ExecutionsTempPath) &&  string.IsNullOrEmpty(DB.Configuration_GetValue("Execution.DefaultWorkingDirectory")?.Value_Text))
                        OtterConfig.Execution.DefaultWorkingDirectory = config.ExecutionsTempPath;
                    Console.WriteLine("Configuration values written.");
                }
            }
        }

        // No notification is raised when the previous version is unknown, because there is nothing
        // to compare against.
        if (currentVersion is not null)
        {
            string? upgradeMessageDetails = null;
            var tv = typeof(Program).Assembly.GetName().Version!;

            // The display form joins Major and Build, so version 24.0.3 becomes '2024.3'.
            var ovDate = $"20{currentVersion.Major}.{currentVersion.Build}";
            var tvDate = $"20{tv.Major}.{tv.Build}";

            // Only upgrades produce a message. A changed Major gets the major-upgrade text, and a
            // changed Minor or Build gets the regular text. A difference in Revision alone, or a
            // downgrade, produces none.
            if (currentVersion < tv)
            {
                if (currentVersion.Major != tv.Major)
                {
                    upgradeMessageDetails = $"The upgrade has been completed successfully, and the system is operating as expected. "
                        + "This was a major upgrade, and you can read the release notes here:\n"
                        + $"https://docs.vendor.example/otter-upgrade-20{tv.Major}\n\n"
                        + "The upgrade notes will indicate if any additional actions are required. Please report any issues through the "
                        + "[standard support channels](https://vendor.example/support).";
                }
                else if (currentVersion.Minor != tv.Minor || currentVersion.Build != tv.Build)
                {
                    upgradeMessageDetails = $"The upgrade has been completed successfully, and the system is operating as expected. "
                        + $"A list of changes between {ovDate} to {tvDate} is available on the vendor portal:\n"
                        + $"https://my.vendor.example/downloads/upgrade?product=Otter&fromVersion={ovDate}&toVersion={tvDate}\n\n"
                        + "No special action is required at this time. Please report any issues through the "
                        + "[standard support channels](https://vendor.example/support).";
                }
            }

            if (upgradeMessageDetails is not null)
            {
                // Any failure to store the notification is swallowed, so it cannot change the
                // method's result.
                try
                {
                    DB.Notifications_AddNotification($"Otter has been upgraded from {ovDate} to {tvDate}", upgradeMessageDetails);
                }
                catch { }
            }
        }

        return result;
    }

    /// <summary>
    /// Calls the Configuration_SetValue procedure with positional parameters $1 and $2, bound in
    /// the order they are added. Null or empty values are skipped, so an initial setting never
    /// blanks an existing one.
    /// </summary>
    internal static void SetIfNotEmpty(string name, string? value, NpgsqlConnection conn)
    {
        if (string.IsNullOrEmpty(value))
            return;

        using var cmd = new NpgsqlCommand("CALL \"Configuration_SetValue\"($1, $2)", conn);
        cmd.Parameters.AddWithValue(name);
        cmd.Parameters.AddWithValue(value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the stored Diagnostics.DbVersion is missing or unparsable, since TryParse
    /// leaves the result null in those cases. Also returns null when reading the value throws.
    /// </summary>
    internal static Version? GetCurrentSchemaVersion()
    {
        try
        {
            Version.TryParse(DB.Configuration_GetValue("Diagnostics.DbVersion")?.Value_Text, out var version);
            return version;
        }
        catch
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static partial class ServiceControlSecurity
    {
        /// <summary>
        /// Members take implicit values from 0 in declaration order, so SE_SERVICE equals 2 only
        /// while this order matches the native enumeration.
        /// </summary>
        private enum SE_OBJECT_TYPE : uint
        {
            SE_UNKNOWN_OBJECT_TYPE,
            SE_FILE_OBJECT,
            SE_SERVICE,
            SE_PRINTER,
            SE_REGISTRY_KEY,
            SE_LMSHARE,
            SE_KERNEL_OBJECT,
            SE_WINDOW_OBJECT,
            SE_DS_OBJECT,
            SE_DS_OBJECT_ALL,
            SE_PROVIDER_DEFINED_OBJECT,
            SE_WMIGUID_OBJECT,
            SE_REGISTRY_WOW64_32KEY
        }

        private const uint DACL_SECURITY_INFORMATION = 0x00000004;

        /// <summary>
        /// Serializes the access control list into its binary form and applies it as the service's
        /// DACL. Owner, group and SACL are passed as null, so only the DACL changes. A nonzero
        /// return is a Win32 error code and is thrown as a Win32Exception.
        /// </summary>
        public static unsafe void SetServiceSecurity(string serviceName, DiscretionaryAcl dacl)
        {
            var rawDacl = new byte[dacl.BinaryLength];
            dacl.GetBinaryForm(rawDacl, 0);

            var err = NativeMethods.SetNamedSecurityInfo(
                serviceName,            // service name
                SE_OBJECT_TYPE.SE_SERVICE,
                DACL_SECURITY_INFORMATION,  // we're setting the DACL
                null, null,                 // don't care about owner/group
                rawDacl,
                null                        // don't care about SACL
            );
            if (err != 0)
                throw new Win32Exception((int)err);
        }

        private static partial class NativeMethods
        {
            /// <summary>
            /// The W entry point with UTF-16 marshalling matches the wide-character signature. The
            /// native function returns its error code directly rather than through the last-error
            /// value.
            /// </summary>
            [LibraryImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW", StringMarshalling = StringMarshalling.Utf16)]
            public static partial uint SetNamedSecurityInfo(
                string pObjectName,
                SE_OBJECT_TYPE ObjectType,
                uint SecurityInfo,
                [In] byte[]? psidOwner,
                [In] byte[]? psidGroup,
                [In] byte[]? pDacl,
                [In] byte[]? pSacl);
        }
    }

    /// <summary>
    /// Shape of the optional .initconfig.json file. Each property may be absent, and an empty or
    /// missing value leaves the matching setting unchanged.
    /// </summary>
    private sealed class InitConfig
    {
        public string? ExtensionsPath { get; set; }
        public string? ExtensionsCommonCachePath { get; set; }
        public string? BuiltInExtensionsPath { get; set; }
        public string? ExecutionsTempPath { get; set; }
    }

    [JsonSourceGenerationOptions]
    [JsonSerializable(typeof(InitConfig))]
    private sealed partial class InitConfigJsonContext : JsonSerializerContext
    {
    }
}
