/*
 * Sets up, starts, inspects, backs up and restores a local PostgreSQL server whose data lives in a
 * fixed per-OS directory. InitializeDatabaseAsync creates the cluster with initdb under a random
 * password, writes the authentication and port settings, and returns a connection string.
 * StartDatabaseAsync adds logging defaults to postgresql.conf before pg_ctl starts the server.
 * PostgreSQL tools run as child processes: on Windows from the bundled bin folder, on Linux
 * through gosu as the postgres user. Backup and restore take the password from
 * SharedConfig.PostgresConnectionString and pass it through PGPASSWORD, and schema updates
 * re-launch the current executable with an inedosql command.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Mono.Unix;
using Npgsql;

namespace Privobex.Otter.Data.Embedded;

public static partial class EmbeddedDatabaseMan
{
    /// <summary>
    /// True only when the directory exists and holds at least one file at its top level. A missing
    /// directory, an empty one, or one holding only subdirectories counts as not configured.
    /// </summary>
    public static bool IsConfigured => Directory.Exists(DataDirectory) && Directory.EnumerateFiles(DataDirectory).Any();
    public static string DataDirectory
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Otter", "Database");
            else
                return "/var/otter/database";
        }
    }
    public static async Task<InitializeDbResults> InitializeDatabaseAsync()
    {
        static IEnumerable<char> EnumerateChars(char from, char to) => Enumerable.Range(from, to - from + 1).Select(c => (char)c);

        // The alphabet has 62 characters (A-Z, a-z, 0-9), and RandomNumberGenerator picks each of
        // the 32 password characters from it using a cryptographic generator.
        var characters = new List<char>();
        characters.AddRange(EnumerateChars('A', 'Z'));
        characters.AddRange(EnumerateChars('a', 'z'));
        characters.AddRange(EnumerateChars('0', '9'));
        var password = System.Security.Cryptography.RandomNumberGenerator.GetString(characters.ToArray(), 32);
        // GetTempFileName already creates an empty file. The password is written into it so initdb
        // can read it through --pwfile, and the finally block deletes it on every exit path,
        // thrown exceptions included.
        var pwFile = Path.GetTempFileName();
        try
        {
            await File.WriteAllTextAsync(pwFile, password, PrivobexLib.UTF8Encoding);
            if (OperatingSystem.IsLinux())
            {
                // Postgres runs as the postgres user and requires R access to the pwfile
                File.SetUnixFileMode(pwFile, UnixFileMode.OtherRead | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead);
            }

            // The directory is created first so that ChownPostgresAsync has something to give to
            // the postgres user before initdb, running as that user, writes into it.
            Directory.CreateDirectory(DataDirectory);

            if (OperatingSystem.IsLinux())
            {
                // On Linux, the data directory must be owned by the postgres user
                await ChownPostgresAsync();
            }

            // The superuser name otter has to match the user in HbaConf and in the returned
            // connection string.
            var output = await ExecuteBinProcessAsync("initdb", ["--encoding=UTF8", "--locale-provider=icu", "--icu-locale=en-US.utf8", "-D", DataDirectory, "-U", "otter", "--pwfile=" + pwFile]);
            if (output.ExitCode != 0)
            {
                // initdb failed, so no config file is touched, and callers must check for the null
                // connection string.
                return new InitializeDbResults(output, null);
            }

            // write hba.conf (password authentication for local and localhost connections)
            await File.WriteAllBytesAsync(Path.Combine(DataDirectory, "pg_hba.conf"), HbaConf.ToArray());

            // patch postgresql.conf to customize port used
            var configText = await File.ReadAllTextAsync(Path.Combine(DataDirectory, "postgresql.conf"), PrivobexLib.UTF8Encoding);
            // Matches only a commented default line that begins with #port at the start of a line,
            // and replaces it with an uncommented line using the fixed port. If no such line
            // exists, the text is written back unchanged and the port setting stays as it was,
            // even though the returned string still says 5728.
            configText = PortRegex().Replace(configText, "port = 5728");
            await File.WriteAllTextAsync(Path.Combine(DataDirectory, "postgresql.conf"), configText, PrivobexLib.UTF8Encoding);

            return new InitializeDbResults(output, new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1",
                Port = 5728,
                Database = "postgres",
                Username = "otter",
                Password = password
            }.ToString());
        }
        finally
        {
            File.Delete(pwFile);
        }
    }
    /// <summary>
    /// Returns pg_ctl's output and exit code instead of throwing on failure; the config check runs
    /// synchronously before pg_ctl is launched.
    /// </summary>
    public static Task<ProcessOutput> StartDatabaseAsync()
    {
        // Adds each of three logging settings only when no uncommented line for it exists. For
        // example, a file whose only mention is "#logging_collector = off" fails the
        // ^logging_collector match, so "logging_collector = on" is appended. The file is rewritten
        // only when something was appended, and a failed write is swallowed so the start still
        // goes ahead.
        void ensureLoggingConfigured()
        {
            // Return instantly if we don't have to write to the postgresql.conf file
            // This significantly improves application startup reliability on Otter updates
            bool changed = false;
            var configText = File.ReadAllText(Path.Combine(DataDirectory, "postgresql.conf"), PrivobexLib.UTF8Encoding);
            if (!LogingCollectorRegex().IsMatch(configText))
            {
                configText += Environment.NewLine + "logging_collector = on";
                changed = true;
            }
            if (!LogStatementRegex().IsMatch(configText))
            {
                configText += Environment.NewLine + "log_statement = 'none'";  // DDL, all ddl, all, mod
                changed = true;
            }
            if (!LogMinDurationRegex().IsMatch(configText))
            {
                configText += Environment.NewLine + "log_min_duration_statement = -1";  // ms, -1 to disable logging duration of queries
                changed = true;
            }

            if (changed)
            {
                try
                {
                    File.WriteAllText(Path.Combine(DataDirectory, "postgresql.conf"), configText, PrivobexLib.UTF8Encoding);
                }
                catch
                {
                    // in the rare, but possible event that somehow the file can't be written
                    // skip updating settings and go to start database; it's probably requried to start it up later anyway
                }
            }
        }

        ensureLoggingConfigured();
        return ExecuteBinProcessAsync("pg_ctl", ["start", "-D", DataDirectory]);
    }
    public static Task<ProcessOutput> StopDatabaseAsync() => ExecuteBinProcessAsync("pg_ctl", ["stop", "-D", DataDirectory]);
    public static Task<ProcessOutput> RestartDatabaseAsync() => ExecuteBinProcessAsync("pg_ctl", ["restart", "-D", DataDirectory]);
    /// <summary>
    /// The connection string must reach a running server and an existing database, such as postgres
    /// in the string from InitializeDatabaseAsync. The server rejects CREATE DATABASE, and the call
    /// throws, if otter already exists.
    /// </summary>
    public static async Task CreateOtterDatabaseAsync(string connectionString)
    {
        using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        using var cmd = new NpgsqlCommand("CREATE DATABASE otter", conn);
        await cmd.ExecuteNonQueryAsync();
    }
    public static async Task<EmbeddedDatabaseStatus> GetDatabaseStatusAsync()
    {
        var output = await ExecuteBinProcessAsync("pg_ctl", ["status", "-D", DataDirectory]);
        // Exit code 0 maps to OK and 1 to Stopped. Any other code maps to Stopped only if the
        // first output line contains "no server running": exit 3 with "pg_ctl: no server running"
        // gives Stopped, while exit 3 with another first line, or with no output, gives Error.
        return output.ExitCode switch
        {
            0 => EmbeddedDatabaseStatus.OK,
            1 => EmbeddedDatabaseStatus.Stopped,
            _ => output.Lines.Length > 0 && output.Lines[0].Text.Contains("no server running") 
                ? EmbeddedDatabaseStatus.Stopped 
                : EmbeddedDatabaseStatus.Error
        };
    }

    /// <summary>
    /// Runs the current executable again with inedosql update against the zipped scripts, the pgsql
    /// platform and the given connection string. ArgumentList passes each element as a single
    /// argument, so the semicolons and spaces in the connection string stay intact.
    /// </summary>
    public static async Task<ProcessOutput> ExecuteChangeScriptsAsync(string connectionString)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath,
            ArgumentList = { "inedosql", "update", GetScriptsFilePath(), "--platform=pgsql", "--connection-string=" + connectionString },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = new Process { StartInfo = startInfo };
        var output = new List<ProcessOuputLine>();

        // The two handlers can fire on different threads, so each add takes the list's lock. A
        // null Data marks the end of that stream and is skipped. Lines from both streams keep
        // their arrival order, and true marks standard error.
        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data != null)
            {
                lock (output)
                    output.Add(new ProcessOuputLine(e.Data, false));
            }
        };
        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data != null)
            {
                lock (output)
                    output.Add(new ProcessOuputLine(e.Data, true));
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();

        return new ProcessOutput([.. output], process.ExitCode);
    }

    /// <summary>
    /// Writes a custom-format (-Fc) dump of the database named in
    /// SharedConfig.PostgresConnectionString to output. Each stderr line, which --verbose fills
    /// with progress, goes to outputText. It returns pg_dump's exit code rather than throwing.
    /// </summary>
    public static async Task<int> BackupDatabaseAsync(Stream output, Action<string> outputText)
    {
        // Windows uses the bundled pg_dump.exe. Any other OS uses gosu once the local data
        // directory is configured, and otherwise a pg_dump found on PATH, as for a server with no
        // local data directory.
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_dump")) : IsConfigured ? "gosu" : "pg_dump",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            EnvironmentVariables =
            {
                ["PGPASSWORD"] = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString).Password
            }
        };

        if (OperatingSystem.IsLinux() && IsConfigured)
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_dump")));
        }

        startInfo.ArgumentList.Add("-Fc");
        var connection = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
        startInfo.ArgumentList.Add("--host=" + connection.Host);
        startInfo.ArgumentList.Add("--port=" + connection.Port);
        startInfo.ArgumentList.Add("--username=" + connection.Username);
        startInfo.ArgumentList.Add("--verbose");
        // The password comes only from PGPASSWORD, and --no-password makes pg_dump fail instead of
        // waiting at a prompt nobody can answer.
        startInfo.ArgumentList.Add("--no-password");
        startInfo.ArgumentList.Add(connection.Database!);

        using var process = new Process { StartInfo = startInfo };
        using var cts = new CancellationTokenSource();

        process.Start();
        // Stdout carries binary dump data, so it is copied as a raw stream rather than read as
        // lines.
        var copyOutputTask = Task.Run(() => process.StandardOutput.BaseStream.CopyToAsync(output));
        var readErrorTask = Task.Run(async () =>
        {
            try
            {
                string? s;
                while ((s = await process.StandardError.ReadLineAsync(cts.Token).ConfigureAwait(false)) != null)
                {
                    outputText(s);
                }
            }
            catch
            {
            }
        });

        await process.WaitForExitAsync();
        await copyOutputTask;
        // Once the process has exited and stdout is fully copied, the stderr reader gets up to 250
        // ms before being cancelled. The empty catch absorbs that cancellation and any exception
        // from the callback, so neither one fails the backup.
        if (!readErrorTask.IsCompleted)
            cts.CancelAfter(250);

        await readErrorTask;
        return process.ExitCode;
    }

    /// <summary>
    /// Restores backupFileName into the configured database using --clean, so existing objects
    /// named in the dump are dropped before being recreated. Stdout lines go to outputText, stderr
    /// lines go to errorText, and the exit code is returned.
    /// </summary>
    public static async Task<int> RestoreDatabaseAsync(string backupFileName, Action<string> outputText, Action<string> errorText)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_restore")) : IsConfigured ? "gosu" : "pg_restore",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            EnvironmentVariables =
            {
                ["PGPASSWORD"] = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString).Password
            }
        };

        if (OperatingSystem.IsLinux() && IsConfigured)
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName("pg_restore")));
        }

        startInfo.ArgumentList.Add("-Fc");
        var connection = new NpgsqlConnectionStringBuilder(SharedConfig.PostgresConnectionString);
        startInfo.ArgumentList.Add("--host=" + connection.Host);
        startInfo.ArgumentList.Add("--port=" + connection.Port);
        startInfo.ArgumentList.Add("--username=" + connection.Username);
        startInfo.ArgumentList.Add("--verbose");
        startInfo.ArgumentList.Add("--no-password");
        startInfo.ArgumentList.Add("--clean");
        startInfo.ArgumentList.Add("--dbname=" + connection.Database);
        startInfo.ArgumentList.Add(backupFileName);

        using var process = new Process { StartInfo = startInfo };
        using var cts = new CancellationTokenSource();

        process.Start();

        var readOutputTask = Task.Run(async () =>
        {
            try
            {
                string? s;
                while ((s = await process.StandardOutput.ReadLineAsync(cts.Token).ConfigureAwait(false)) != null)
                {
                    outputText(s);
                }
            }
            catch
            {
            }
        });

        var readErrorTask = Task.Run(async () =>
        {
            try
            {
                string? s;
                while ((s = await process.StandardError.ReadLineAsync(cts.Token).ConfigureAwait(false)) != null)
                {
                    errorText(s);
                }
            }
            catch
            {
            }
        });

        await process.WaitForExitAsync();
        // Same grace rule as the backup, applied to both readers: if either is still running after
        // exit, both are cancelled after 250 ms, and WhenAll waits for both.
        if (!readErrorTask.IsCompleted || !readOutputTask.IsCompleted)
            cts.CancelAfter(250);

        await Task.WhenAll(readErrorTask, readOutputTask);
        return process.ExitCode;
    }

    static string GetExeName(string name)
    {
        if (OperatingSystem.IsWindows())
            return name + ".exe";
        else
            return name;
    }
    static string GetPostgresBinDirectory()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(AppContext.BaseDirectory, "postgres", "bin");
        else
            return "/usr/lib/postgresql/17/bin";
    }
    static string GetScriptsFilePath() => Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip");

    /// <summary>
    /// Runs one PostgreSQL tool by name with the given arguments and collects every output line
    /// along with the exit code; a nonzero exit code is returned, not thrown.
    /// </summary>
    static async Task<ProcessOutput> ExecuteBinProcessAsync(string name, params string[] args)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? Path.Combine(GetPostgresBinDirectory(), GetExeName(name)) : "gosu",
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (OperatingSystem.IsLinux())
        {
            startInfo.ArgumentList.Add("postgres");
            startInfo.ArgumentList.Add(Path.Combine(GetPostgresBinDirectory(), GetExeName(name)));
        }

        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        var output = new List<ProcessOuputLine>();

        using var process = new Process { StartInfo = startInfo };

        process.Start();

        // Both callbacks append to one list under its lock. Lines from the second callback are
        // flagged true, the same flag ExecuteChangeScriptsAsync gives to standard error.
        await process.SafeWaitForExitAsync(s => { lock (output) output.Add(new ProcessOuputLine(s, false)); }, s => { lock (output) output.Add(new ProcessOuputLine(s, true)); });

        return new ProcessOutput([.. output], process.ExitCode);
    }

    /// <summary>
    /// Looks only at the owner of DataDirectory itself. When that owner is not postgres, chown -R
    /// hands the whole tree over, and a nonzero chown exit throws, which aborts
    /// InitializeDatabaseAsync after its finally deletes the password file.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    static async Task ChownPostgresAsync()
    {
        var initialOwner = new UnixFileInfo(DataDirectory).OwnerUser.UserName;
        if (initialOwner != "postgres")
        {
            using var chown = new Process()
            {
                StartInfo = new ProcessStartInfo("chown", ["-R", "postgres", DataDirectory])
                {
                    UseShellExecute = false,
                }
            };
            chown.Start();
            await chown.WaitForExitAsync();
            if (chown.ExitCode != 0)
                throw new InvalidOperationException($"Owner of {DataDirectory} must be \"postgres\"; attempt to change ownership automatically failed.");
        }
    }
    static ReadOnlySpan<byte> HbaConf =>
    """
    # TYPE  DATABASE        USER            ADDRESS                 METHOD
    local   all             otter                                   md5
    host    all             otter           127.0.0.1/32            md5
    """u8;

    /// <summary>
    /// Multiline lets ^ match at every line start, so each pattern finds a setting anywhere in the
    /// file, but never on a line that starts with # or whitespace.
    /// </summary>
    [GeneratedRegex(@"^#port\s*=\s*[0-9]+", RegexOptions.Multiline)]
    private static partial Regex PortRegex();
    [GeneratedRegex(@"^log_statement\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LogStatementRegex();
    [GeneratedRegex(@"^log_min_duration_statement\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LogMinDurationRegex();
    [GeneratedRegex(@"^logging_collector\s*=\s*\S+", RegexOptions.Multiline)]
    private static partial Regex LogingCollectorRegex();
}
