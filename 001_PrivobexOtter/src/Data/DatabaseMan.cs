/*
 * Tracks whether the application's database can be used and offers PostgreSQL maintenance helpers.
 * The connection check sets three static flags (DatabaseUninclused, DatabaseError,
 * InsufficientPrivileges) that other code reads, and ChangeScriptError and Unincluse set the same
 * flags from outside the check. PostgreSQL logging state is read once into a cached LogSettings
 * value, and that cache is invalidated whenever ConfigurePostgresLogging changes the server
 * settings. The vacuum and statistics methods each open their own connection from
 * SharedConfig.PostgresConnectionString. When that string is blank they throw, or in the
 * statistics case return null.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data.Embedded;
using Npgsql;

#nullable disable

namespace Privobex.Otter.Data;

public static class DatabaseMan
{
    /// <summary>
    /// Set to true on every failure path and by ChangeScriptError and Unincluse; only a successful
    /// attempt in the connection check clears it.
    /// </summary>
    public static bool DatabaseUninclused { get; private set; }

    public static Exception DatabaseError { get; private set; }

    /// <summary>
    /// Set only by the check that runs after the loop and never reset to false in this class, so
    /// once set it stays set.
    /// </summary>
    public static bool InsufficientPrivileges { get; private set; }

    /// <summary>
    /// Makes one attempt and discards the task. With retry mode off the loop breaks before the only
    /// await, so the whole check finishes synchronously before this returns.
    /// </summary>
    public static void CheckConnection()
        => _ = CheckConnection(false, default);
    /// <summary>
    /// Retries while failures are DbExceptions. A cancellation that arrives during the one-second
    /// delay surfaces as a TaskCanceledException from Task.Delay.
    /// </summary>
    public static Task CheckConnectionWithRetryAsync(CancellationToken cancellationToken)
        => CheckConnection(true, cancellationToken);
    private static async Task CheckConnection(bool asyncWithRetryMode, CancellationToken cancellationToken)
    {
        // With no connection string configured, this sets the flag and message and returns
        // without attempting a connection.
        if (string.IsNullOrWhiteSpace(SharedConfig.ConnectionString) && string.IsNullOrWhiteSpace(SharedConfig.PostgresConnectionString))
        {
            DatabaseUninclused = true;
            if (OperatingSystem.IsLinux())
                DatabaseError = new ApplicationException("ConnectionString missing; make sure to configure a OTTER_SQL_CONNECTION_STRING or OTTER_POSTGRES_CONNECTION_STRING environment variable.");
            else
                DatabaseError = new ApplicationException("ConnectionString missing; make sure to set the value in " + SharedConfig.ConfigurationFilePath);
            return;
        }

        const int MaxTries = 5;
        // i runs from 0 through MaxTries inclusive. Retry mode therefore makes at most six
        // attempts, and a sixth wait follows the last failure before the loop ends.
        for (int i = 0; i <= MaxTries; i++)
        {
            try
            {
                // The returned value is discarded. Only whether this call throws matters, and
                // returning normally counts as a working connection.
                DB.Configuration_GetValue("1000");
                DatabaseUninclused = false;
                DatabaseError = null;
                break;
            }
            catch (Exception ex)
            {
                DatabaseUninclused = true;

                // When the embedded database is on and its data directory can't be written, this
                // error replaces the raw exception and retries stop at once.
                if (SharedConfig.EmbeddedDatabaseEnabled && !HasWritePermission(EmbeddedDatabaseMan.DataDirectory))
                {
                    DatabaseError = new Exception($"ProGet (user: {Environment.UserName}) does not have read/write access to {EmbeddedDatabaseMan.DataDirectory}");
                    break;
                }

				DatabaseError = ex;
				// Only DbException failures are logged and retried. Any other exception type ends
				// the loop immediately, with that exception kept in DatabaseError.
				if (ex is DbException)
				{
					Logger.Log(MessageLevel.Warning, "Cannot connect to database; will retry in 1 second... Full error: " + ex.Message, "Service", ex.ToString(), ex);
				}
				else break;
			}
            // In single-attempt mode, or once cancellation is requested, the loop stops after this
            // pass without waiting.
            if (!asyncWithRetryMode || cancellationToken.IsCancellationRequested)
                break;

            await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
        }

        // Runs after the loop whatever its outcome. For setups without PostgreSQL, any answer
        // other than Yes overwrites the flags with a privilege error.
        if (!SharedConfig.PostgresEnabled && DB.CheckSqlServerDbo() != YNIndicator.Yes)
        {
            DatabaseUninclused = true;
            InsufficientPrivileges = true;
            DatabaseError = new Exception("Insufficient database privileges.");
        }
    }

    public static void ChangeScriptError()
    {
        DatabaseUninclused = true;
        DatabaseError = new Exception("An error occurred updating the database schema.");
    }

    public static void Unincluse()
    {
        DatabaseUninclused = true;
        DatabaseError = new Exception("Uninclused");
    }

    /// <summary>
    /// Holds the raw text values from pg_settings. A default instance has null fields, so both
    /// properties are false for it.
    /// </summary>
    private readonly record struct LogSettings(string LoggingCollector, string LogStatement, string LogMinDurationStatuement)
    {
        /// <summary>
        /// Example: log_statement 'all', log_min_duration_statement '0' and logging_collector 'on'
        /// give true. Any one of 'none', '-1' or a collector value other than 'on' gives false.
        /// </summary>
        public bool LoggingEnabled => this.LogStatement != "none" && this.LogMinDurationStatuement != "-1" && this.LoggingCollector == "on";
        public bool LoggingCollectorEnabled => this.LoggingCollector == "on";
    }

    /// <summary>
    /// Reads the server settings on first use and keeps the result until ConfigurePostgresLogging
    /// invalidates it.
    /// </summary>
    private static readonly LazyCached<LogSettings> logSettings = new(ReadIsPostgresLoggingEnabled);

    public static bool IsPostgresLoggingEnabled() => logSettings.Value.LoggingEnabled;
    public static bool IsPostgresLoggingCollectorEnabled() => logSettings.Value.LoggingCollectorEnabled;

    /// <summary>
    /// Returns default, so logging reads as off, when there is no PostgreSQL connection string or
    /// any step throws. A setting missing from the result rows stays null.
    /// </summary>
    private static LogSettings ReadIsPostgresLoggingEnabled()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(SharedConfig.PostgresConnectionString))
                return default;

            using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
            conn.Open();

            string logStatement = null;
            string logMin = null;
            string collector = null;

            using var cmd = new NpgsqlCommand("SELECT name, setting FROM pg_settings WHERE name in ('log_statement', 'log_min_duration_statement', 'logging_collector')", conn);
            using var db = cmd.ExecuteReader();
            while (db.Read())
            {
                // Rows are matched by name, so their order doesn't matter.
                switch (db.GetString(0))
                {
                    case "log_statement":
                        logStatement = db.GetString(1);
                        break;
                    case "log_min_duration_statement":
                        logMin = db.GetString(1);
                        break;
                    case "logging_collector":
                        collector = db.GetString(1);
                        break;
                }
            }

            return new(collector, logStatement, logMin);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Tests access by actually creating a randomly named file for read/write. DeleteOnClose
    /// removes it when the using block disposes the stream, and any exception, including a missing
    /// directory or null path, yields false.
    /// </summary>
    internal static bool HasWritePermission(string path)
    {
        try
        {
            var fileName = Path.Combine(path, Path.GetRandomFileName());
            var options = new FileStreamOptions
            {
                Access = FileAccess.ReadWrite,
                Mode = FileMode.Create,
                Options = FileOptions.DeleteOnClose
            };
            using (File.Open(fileName, options))
                return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ALTER SYSTEM stores the values for the whole server and pg_reload_conf applies them.
    /// logging_collector is left unchanged, so IsPostgresLoggingEnabled can still report false
    /// after enabling when the collector is off.
    /// </summary>
    public static void ConfigurePostgresLogging(bool enabled)
    {
        var connectionString = SharedConfig.PostgresConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("This can only be performed on a PostgreSQL database.");

        using var connection = new NpgsqlConnection(connectionString);
        void runCommand(string command)
        {
            using var cmd = new NpgsqlCommand(command, connection);
            cmd.ExecuteNonQuery();
        }

        connection.Open();
        if (enabled)
        {
            runCommand("ALTER SYSTEM SET log_statement = 'all'");
            runCommand("ALTER SYSTEM SET log_min_duration_statement = 0");
        }
        else
        {
            runCommand("ALTER SYSTEM SET log_statement = 'none'");
            runCommand("ALTER SYSTEM SET log_min_duration_statement = -1");
        }

        runCommand("SELECT pg_reload_conf()");
        // Drops the cached settings so the next query reads them from the server again.
        logSettings.Invalidate();
    }

    /// <summary>
    /// With tables null the whole database is vacuumed under a 10000-second timeout. Otherwise each
    /// named table runs as its own command with 1000 seconds, and an empty array runs nothing.
    /// </summary>
    public static async Task VacuumAndAnalyzeAsync(string[] tables = null, Action<string> noticeReceived = null, CancellationToken cancellationToken = default)
    {
        var connectionString = SharedConfig.PostgresConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("This can only be performed on a PostgreSQL database.");

        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);

        // VERBOSE output arrives as server notices, and this handler forwards each one's message
        // text.
        if (noticeReceived != null)
            conn.Notice += (object _, NpgsqlNoticeEventArgs e) => noticeReceived(e.Notice.MessageText);

        if (tables == null)
        {
            await using var cmd = new NpgsqlCommand("VACUUM VERBOSE ANALYZE", conn) { CommandTimeout = 10000 };
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        else
        {
            foreach (var table in tables)
            {
                // The name becomes a quoted identifier by doubling any embedded quotes, so my"tab
                // becomes "my""tab". Quoting also makes the match case-sensitive.
                await using var cmd = new NpgsqlCommand($"VACUUM VERBOSE ANALYZE \"{table?.Replace("\"", "\"\"")}\"", conn) { CommandTimeout = 1000 };
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Forwards whole PostgresNotice objects rather than text, and always covers the entire
    /// database.
    /// </summary>
    public static async Task VacuumFreezeAsync(Action<PostgresNotice> noticeReceived = null, CancellationToken cancellationToken = default)
    {
        var connectionString = SharedConfig.PostgresConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException("This can only be performed on a PostgreSQL database.");

        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);

        if (noticeReceived != null)
            conn.Notice += (object _, NpgsqlNoticeEventArgs e) => noticeReceived(e.Notice);

        await using var cmd = new NpgsqlCommand("VACUUM FREEZE VERBOSE", conn) { CommandTimeout = 10000 };
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public sealed record PostgresDatabaseStats(
        int TransactionIdAge,
        ImmutableArray<PostgresTableStats> TableStats
    );

    public sealed record PostgresTableStats(
        string Name,
        long Size,
        long LiveTuples,
        long DeadTuples,
        DateTime? LastVacuum,
        DateTime? LastAutoVacuum,
        DateTime? LastAnalyze,
        DateTime? LastAutoAnalyze
    )
    {
        /// <summary>
        /// Dead tuples per live tuple: 50 dead and 200 live give 0.25. A live count of zero or less
        /// gives 0 instead of dividing.
        /// </summary>
        public double Bloat => this.LiveTuples <= 0 ? 0 : (double)this.DeadTuples / this.LiveTuples;
    }

    /// <summary>
    /// Returns null rather than throwing when no PostgreSQL connection string is set. The database
    /// name used for the age query comes from that string.
    /// </summary>
    public static async Task<PostgresDatabaseStats> GetDatabaseInfoAsync(CancellationToken cancellationToken = default)
    {
        var connectionString = SharedConfig.PostgresConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        string databaseName = builder.Database;

        async Task<PostgresDatabaseStats> readStatsAsync(NpgsqlConnection conn)
        {
            await using var cmd1 = new NpgsqlCommand("SELECT age(datfrozenxid) FROM pg_database WHERE datname = $1", conn);
            cmd1.Parameters.AddWithValue(databaseName);
            // The age falls back to 0 when no pg_database row matches the name, because the scalar
            // is then null.
            int maxTransactionAge = (await cmd1.ExecuteScalarAsync(cancellationToken) as int?) ?? 0;

            // Only tables in the public schema are listed.
            await using var cmd2 = new NpgsqlCommand("""
                SELECT relname, pg_relation_size(relid), n_live_tup, n_dead_tup, last_vacuum, last_autovacuum, last_analyze, last_autoanalyze
                  FROM pg_stat_user_tables
                 WHERE schemaname = 'public'
                """, conn
            );

            await using var reader = await cmd2.ExecuteReaderAsync(cancellationToken);
            var stats = new List<PostgresTableStats>();
            while (await reader.ReadAsync(cancellationToken))
            {
                stats.Add(new(
                    Name: reader.GetString(0),
                    Size: reader.GetInt64(1),
                    LiveTuples: reader.GetInt64(2),
                    DeadTuples: reader.GetInt64(3),
                    LastVacuum: reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                    LastAutoVacuum: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                    LastAnalyze: reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                    LastAutoAnalyze: reader.IsDBNull(7) ? null : reader.GetDateTime(7)
                ));
            }

            // Copies the collected rows into an ImmutableArray through a collection expression.
            return new(maxTransactionAge, [.. stats]);
        }

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        return await readStatsAsync(connection);
    }
}
