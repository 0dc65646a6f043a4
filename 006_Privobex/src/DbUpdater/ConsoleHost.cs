using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ConsoleMan;
using Microsoft.Data.SqlClient;
using Npgsql;

#nullable enable

namespace Privobex.DbUpdater;

/// <summary>
/// The schema tool: "update &lt;scripts.zip&gt; [--platform=sqlserver|pgsql] --connection-string=..."
/// applies, in name order, each .sql script of the zip that the database's script history does not
/// list yet, and records it there. Each script runs in its own transaction together with its
/// history row, so a failed script leaves no trace and stops the update.
/// </summary>
public static partial class ConsoleHost
{
    public static Task<int> RunAsync(IEnumerable<string> args) => Command.Create<SchemaTool>().ExecuteAsync(args);

    private enum Platform
    {
        SqlServer,
        PgSql
    }

    private sealed class SchemaTool : IConsoleCommandContainer
    {
        public static string Name => "inedosql";
        public static string Description => "Applies database schema change scripts.";
        public static void Configure(ICommandBuilder builder) => builder.WithCommand<UpdateCommand>();
    }

    private sealed partial class UpdateCommand : IConsoleCommand
    {
        public static string Name => "update";
        public static string Description => "Applies the scripts of a zip file that have not been applied to the database yet.";

        public static void Configure(ICommandBuilder builder)
        {
            builder
                .WithArgument<ScriptsArgument>()
                .WithOption<PlatformOption>()
                .WithOption<ConnectionStringOption>();
        }

        public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            var zipPath = context.GetArgument<ScriptsArgument>();
            // Checked before connecting, so a wrong path never touches the database.
            if (!File.Exists(zipPath))
            {
                CM.WriteError($"Scripts file {zipPath} was not found.");
                return -1;
            }

            var platform = context.GetEnumValue<PlatformOption, Platform>();
            // The whole zip is read into memory before the connection is opened.
            var scripts = ReadScripts(zipPath);

            try
            {
                await using var connection = platform == Platform.PgSql
                    ? (DbConnection)new NpgsqlConnection(context.GetOption<ConnectionStringOption>())
                    : new SqlConnection(context.GetOption<ConnectionStringOption>());
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

                // Runs outside any transaction, so the history table remains even if a later
                // script fails.
                await RunSqlAsync(connection, platform == Platform.PgSql ? CreateHistoryPg : CreateHistorySqlServer, null, cancellationToken).ConfigureAwait(false);
                // Names compare case-insensitively here.
                var applied = await GetAppliedScriptsAsync(connection, cancellationToken).ConfigureAwait(false);

                int count = 0;
                foreach (var (name, text) in scripts)
                {
                    if (applied.Contains(name))
                        continue;

                    Console.WriteLine($"Applying {name}...");
                    // Leaving the loop without a commit disposes the transaction and rolls back
                    // the script's batches.
                    await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // SQL Server scripts are split on GO lines and each batch runs separately.
                        // A PostgreSQL script is sent as one command.
                        foreach (var batch in platform == Platform.PgSql ? new[] { text } : SplitBatches(text))
                            await RunSqlAsync(connection, batch, transaction, cancellationToken).ConfigureAwait(false);
                    }
                    catch (DbException ex)
                    {
                        // The update stops at the first failure. Scripts already committed stay
                        // applied, and later ones are not attempted.
                        CM.WriteError($"Script {name} failed: {ex.Message}");
                        return -1;
                    }

                    // Same transaction as the script, so a script is recorded exactly when its
                    // changes commit.
                    await RecordAsync(connection, transaction, name, cancellationToken).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    count++;
                }

                Console.WriteLine(count == 0 ? "The database schema is up to date." : $"Applied {count} script(s).");
                return 0;
            }
            catch (DbException ex)
            {
                CM.WriteError(ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Script_Name is the primary key and at most 255 characters. Recording a longer or
        /// duplicate name fails.
        /// </summary>
        private const string CreateHistoryPg = """
            CREATE TABLE IF NOT EXISTS "__ScriptHistory"
            (
                "Script_Name" VARCHAR(255) NOT NULL PRIMARY KEY,
                "Executed_Date" TIMESTAMPTZ NOT NULL
            )
            """;
        private const string CreateHistorySqlServer = """
            IF OBJECT_ID(N'[__ScriptHistory]', N'U') IS NULL
            CREATE TABLE [__ScriptHistory]
            (
                [Script_Name] VARCHAR(255) NOT NULL PRIMARY KEY,
                [Executed_Date] DATETIME2 NOT NULL
            )
            """;

        /// <summary>
        /// The .sql entries of the zip (in any folder), ordered by their full path.
        /// </summary>
        private static List<(string Name, string Text)> ReadScripts(string zipPath)
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var scripts = new List<(string, string)>();
            // Ordinal order by full path, so "B.sql" sorts before "a.sql" and "10_x.sql" before
            // "9_x.sql".
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                // StreamReader honours a byte order mark and otherwise reads UTF-8.
                using var reader = new StreamReader(entry.Open());
                scripts.Add((entry.FullName, reader.ReadToEnd()));
            }
            return scripts;
        }

        /// <summary>
        /// GO must stand alone on its line, with only whitespace around it. "GO 5" is not a
        /// separator. Blank batches are dropped.
        /// </summary>
        private static IEnumerable<string> SplitBatches(string script) => GoSeparatorRegex().Split(script).Where(b => !string.IsNullOrWhiteSpace(b));

        [GeneratedRegex(@"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
        private static partial Regex GoSeparatorRegex();

        private static async Task<HashSet<string>> GetAppliedScriptsAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            var applied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var command = connection.CreateCommand();
            // The quoted identifiers keep the mixed-case names the PostgreSQL table was created
            // with.
            command.CommandText = connection is NpgsqlConnection ? """SELECT "Script_Name" FROM "__ScriptHistory" """ : "SELECT [Script_Name] FROM [__ScriptHistory]";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                applied.Add(reader.GetString(0));
            return applied;
        }

        private static async Task RecordAsync(DbConnection connection, DbTransaction transaction, string name, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = connection is NpgsqlConnection
                ? """INSERT INTO "__ScriptHistory" ("Script_Name", "Executed_Date") VALUES (@name, @date)"""
                : "INSERT INTO [__ScriptHistory] ([Script_Name], [Executed_Date]) VALUES (@name, @date)";
            AddParameter(command, "@name", name);
            // Stored in UTC, independent of the machine's time zone.
            AddParameter(command, "@date", DateTime.UtcNow);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            command.Parameters.Add(p);
        }

        private static async Task RunSqlAsync(DbConnection connection, string sql, DbTransaction? transaction, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            // 0 means no timeout, so long-running scripts are not cancelled by the driver.
            command.CommandTimeout = 0;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        private sealed class ScriptsArgument : IConsoleArgument
        {
            public static string Name => "scripts.zip";
            public static string Description => "Zip file of .sql scripts, applied in name order";
        }
        private sealed class PlatformOption : IConsoleEnumOption<Platform>
        {
            public static string Name => "--platform";
            public static string Description => "Database platform";
            public static string DefaultValue => "sqlserver";
        }
        private sealed class ConnectionStringOption : IConsoleOption
        {
            public static bool Required => true;
            public static string Name => "--connection-string";
            public static string Description => "Connection string of the database to update";
        }
    }
}
