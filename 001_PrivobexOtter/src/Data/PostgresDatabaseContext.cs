/*
 * Runs named stored procedures against PostgreSQL through Npgsql. Opening a connection can first
 * record the current user name in the session. A command is either a single CALL or SELECT on a
 * database function of that name, or, for names found in StoredProcOverrides, a batch of inline
 * scripts whose quoted @names become positional $n placeholders, parsed once and cached. Both
 * paths add typed parameters, prepare, and then copy values, turning table-valued input into JSON
 * and YNIndicator into bool. Results come back through a reader wrapper, and output values are
 * taken from the first result row.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.IO;
using static Privobex.Otter.Data.Tables;
using Microsoft.Data.SqlClient.Server;
using Npgsql;
using NpgsqlTypes;

#nullable enable

namespace Privobex.Otter.Data;

public partial class PostgresDatabaseContext : DatabaseContext
{
    public PostgresDatabaseContext()
    {
    }

    public PostgresDatabaseContext(bool keepConnection) : base(keepConnection)
    {
    }

    /// <summary>
    /// Opens the connection and, when user context is enabled and a name is known, calls
    /// Session_SetUserName with it. On any failure the connection is disposed and the exception
    /// rethrown, so a caller never receives a half-initialised connection.
    /// </summary>
    protected override DbConnection CreateConnection()
    {
        var connection = new NpgsqlConnection(this.GetConnectionString());
        try
        {
            connection.Open();
            if (this.EnableUserContext)
            {
                var userName = this.UserName;
                if (string.IsNullOrEmpty(userName) == false)
                {
                    using var cmd = new NpgsqlCommand("CALL \"Session_SetUserName\"($1)", connection);
                    // The parameter type is declared before Prepare and the value is set
                    // afterwards, the same prepare-then-copy order that CreateCommand follows.
                    cmd.Parameters.Add(new NpgsqlParameter() { NpgsqlDbType = NpgsqlDbType.Varchar });
                    cmd.Prepare();
                    cmd.Parameters[0].Value = userName;
                    cmd.ExecuteNonQuery();
                }
            }
            return connection;
        }
        catch
        {
            connection?.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Asynchronous twin of CreateConnection with the same steps and the same dispose-on-failure
    /// rule.
    /// </summary>
    protected override async Task<DbConnection> CreateConnectionAsync()
    {
        var connection = new NpgsqlConnection(this.GetConnectionString());
        try
        {
            await connection.OpenAsync().ConfigureAwait(false);
            if (this.EnableUserContext)
            {
                var userName = this.UserName;
                if (string.IsNullOrEmpty(userName) == false)
                {
                    using var cmd = new NpgsqlCommand("CALL \"Session_SetUserName\"($1)", connection);
                    cmd.Parameters.Add(new NpgsqlParameter() { NpgsqlDbType = NpgsqlDbType.Varchar });
                    await cmd.PrepareAsync().ConfigureAwait(false);
                    cmd.Parameters[0].Value = userName;
                    await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            return connection;
        }
        catch
        {
            if (connection != null)
                await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    /// <summary>
    /// Builds the command for a stored procedure name. Names listed in StoredProcOverrides run
    /// their inline scripts as a batch; all other names call the database function of that name
    /// directly.
    /// </summary>
    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection)
    {
        if (!StoredProcOverrides.TryGetValue(storedProcName, out var commandText))
        {
            var command = new NpgsqlCommand { Connection = (NpgsqlConnection?)connection };

            // Adds one typed parameter per argument, in argument order, and reports whether any of
            // them is Output or InputOutput.
            var hasOutParams = CreateParameters(parameters, command.Parameters);

            // Positional placeholder list, for example three parameters give "$1,$2,$3", and none
            // give an empty list.
            var paramString = string.Join(',', Enumerable.Range(1, command.Parameters.Count).Select(i => $"${i}"));
            // Only a NonQuery with no output parameters uses CALL. Everything else selects from
            // the function so rows or output values come back as a result set.
            if (returnType == DatabaseCommandReturnType.NonQuery && !hasOutParams)
                command.CommandText = $"CALL \"{storedProcName}\"({paramString})";
            else
                command.CommandText = $"SELECT * FROM \"{storedProcName}\"({paramString})";
            // Preparing happens once the parameter types exist but before values are assigned;
            // CopyParameters then fills the values in.
            command.Prepare();
            CopyParameters(parameters, command.Parameters);
            return new PostgresCommand(command, storedProcName, hasOutParams);
        }
        // builtin script
        else
        {
            // Parsed scripts are cached by name alone, so the $n positions come from the parameter
            // order of the first call. Later calls must pass the same parameters in the same
            // order.
            if (!ParsedStoredProcOverrides.TryGetValue(storedProcName, out var cmds))
            {
                cmds = new string[commandText.Length];
                for (var i = 0; i < cmds.Length; i++)
                    cmds[i] = ParseBuiltInScript(commandText[i], parameters);
                // Concurrent first calls may each parse the scripts; only one result is stored,
                // and later calls read it.
                ParsedStoredProcOverrides.TryAdd(storedProcName, cmds);
            }
            var batch = new NpgsqlBatch((NpgsqlConnection)connection);
            foreach (var cmdText in cmds)
            {
                var batchCmd = new NpgsqlBatchCommand(cmdText);
                // Every batch command receives the full parameter set, even when its script refers
                // to only some of the $n positions.
                _ = CreateParameters(parameters, batchCmd.Parameters);
                batch.BatchCommands.Add(batchCmd);
            }
            // Same prepare-then-copy order as the single-command path, applied to each command in
            // the batch.
            batch.Prepare();
            foreach (NpgsqlBatchCommand batchCmd in batch.BatchCommands)
                CopyParameters(parameters, batchCmd.Parameters);

            return new PostgresBatchCommand(batch, storedProcName);
        }
    }
    private static string ParseBuiltInScript(string commandText, ReadOnlySpan<GenericDbParameter> parameters)
    {
        var names = new string[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
            names[i] = parameters[i].Name;

        return ScriptParameterRegex().Replace(commandText, m =>
        {
            var index = Array.IndexOf(names, m.Groups[1].Value);
            if (index < 0)
                throw new ArgumentException("Parameter " + m.Groups[1].Value + " not defined.");
            else
                return "$" + (index + 1);
        });
    }
    /// <summary>
    /// Matches a double-quoted @ followed by letters, digits or underscores; group 1 keeps the @,
    /// so argument names must include the leading @ to be found.
    /// </summary>
    [GeneratedRegex("\"(?<1>@[A-Za-z0-9_]+)\"")]
    private static partial Regex ScriptParameterRegex();

    /// <summary>
    /// Serialises table-valued rows to a JSON array with one object per row, where each non-null
    /// field becomes a property. Null fields are left out, strings lose NUL characters, and byte
    /// arrays become base64. A field type not listed throws NotImplementedException, and no rows
    /// give "[]".
    /// </summary>
    private static string BuildJson(IEnumerable<SqlDataRecord> records)
    {
        using var ms = new TemporaryStream();
        using var json = new Utf8JsonWriter(ms, new JsonWriterOptions()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        json.WriteStartArray();
        foreach (var row in records)
        {
            json.WriteStartObject();
            for (int i = 0; i < row.FieldCount; i++)
            {
                if (row.IsDBNull(i))
                    continue;

                json.WritePropertyName(row.GetName(i));

                var fieldType = row.GetFieldType(i);

                if (fieldType == typeof(int))
                    json.WriteNumberValue(row.GetInt32(i));
                else if (fieldType == typeof(long))
                    json.WriteNumberValue(row.GetInt64(i));
                else if (fieldType == typeof(string))
                    json.WriteStringValue(StrikeNulls(row.GetString(i)));
                else if (fieldType == typeof(byte[]))
                    json.WriteBase64StringValue(row.GetSqlBytes(i).Value);
                else if (fieldType == typeof(bool))
                    json.WriteBooleanValue(row.GetBoolean(i));
                else if (fieldType == typeof(DateTime))
                    json.WriteStringValue(row.GetDateTime(i));
                else if (fieldType == typeof(decimal))
                    json.WriteNumberValue(row.GetDecimal(i));
                else
                    throw new NotImplementedException();
            }
            json.WriteEndObject();
        }
        json.WriteEndArray();
        // The writer is disposed here, well before its using scope ends, so every buffered byte
        // reaches the stream before it is read back.
        json.Dispose();

        // The stream is rewound to its start so the reader returns the whole JSON text.
        ms.Position = 0;
        using var sr = new StreamReader(ms, PrivobexLib.UTF8Encoding);
        return sr.ReadToEnd();
    }
    /// <summary>
    /// Removes NUL characters, which PostgreSQL text values cannot hold; null and empty strings
    /// pass through unchanged.
    /// </summary>
    private static string? StrikeNulls(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        else
            return s.Replace("\0", string.Empty);
    }


    /// <summary>
    /// Inline scripts for Infrastructure_GetInfrastructure, returned as a new array on each access.
    /// The Variables query keeps only rows scoped to exactly one of server, environment or server
    /// role.
    /// </summary>
    private static string[] Infrastructure_GetInfrastructure =>
    [
        "SELECT * FROM \"Servers_Slim\";",
        "SELECT * FROM \"Environments_Slim\";",
        "SELECT * FROM \"ServerRoles_Slim\";",
        "SELECT * FROM \"EnvironmentServers\";",
        "SELECT * FROM \"ServerRoleServers_Slim\";",
        "SELECT * FROM \"ServerRoleDependencies_Extended\";",
        """
        SELECT *
          FROM "Variables"
         WHERE ("Server_Id" IS NOT NULL AND COALESCE("Environment_Id", "ServerRole_Id") IS NULL)
            OR ("Environment_Id" IS NOT NULL AND COALESCE("Server_Id", "ServerRole_Id") IS NULL)
            OR ("ServerRole_Id" IS NOT NULL AND COALESCE("Environment_Id", "Server_Id") IS NULL);
        """
    ];

    private static string[] Servers_GetServer =>
    [
        """
        WITH ServerCTE AS
        (
            SELECT "Server_Id"
              FROM "Servers" 
             WHERE ("@Server_Id" IS NULL AND LOWER("Server_Name") = LOWER("@Server_Name"))
                OR ("@Server_Id" IS NOT NULL AND "Server_Id" = "@Server_Id")
        )	
        SELECT * 
          FROM "Servers_Extended"
         WHERE "Server_Id" IN (SELECT "Server_Id" FROM ServerCTE);
        """,
        """
        WITH ServerCTE AS
        (
            SELECT "Server_Id"
              FROM "Servers" 
             WHERE ("@Server_Id" IS NULL AND LOWER("Server_Name") = LOWER("@Server_Name"))
                OR ("@Server_Id" IS NOT NULL AND "Server_Id" = "@Server_Id")
        )	
        SELECT * 
          FROM "ServerConfigurations_Extended"
         WHERE "Server_Id" IN (SELECT "Server_Id" FROM ServerCTE);
        """,
        """
        WITH ServerCTE AS
        (
            SELECT "Server_Id"
              FROM "Servers" 
             WHERE ("@Server_Id" IS NULL AND LOWER("Server_Name") = LOWER("@Server_Name"))
                OR ("@Server_Id" IS NOT NULL AND "Server_Id" = "@Server_Id")
        )	
        SELECT E.* 
          FROM "EnvironmentServers" ES
         INNER JOIN "Environments_Slim" E
                 ON ES."Environment_Id" = E."Environment_Id"
         WHERE "Server_Id" IN (SELECT "Server_Id" FROM ServerCTE);
        """,
        """
        WITH ServerCTE AS
        (
            SELECT "Server_Id"
              FROM "Servers" 
             WHERE ("@Server_Id" IS NULL AND LOWER("Server_Name") = LOWER("@Server_Name"))
                OR ("@Server_Id" IS NOT NULL AND "Server_Id" = "@Server_Id")
        )	
        SELECT * 
         FROM "ServerRoleServers_Extended"
         WHERE "Server_Id" IN (SELECT "Server_Id" FROM ServerCTE)
        """,
    ];

    /// <summary>
    /// Five scripts for Servers_SearchServers that share one filter function call. In order they
    /// return the matching servers sorted by name, their role links, their environment links, the
    /// roles themselves and the environments themselves.
    /// </summary>
    private static string[] Servers_SearchServers =>
    [
        """
        WITH Servers AS (
            SELECT * 
              FROM "Servers_SearchServers_FilterServers"
                   (
                        "@Has_ServerRole_Id",
                        "@In_Environment_Id",
                        "@Server_NamesCsv",
                        "@Has_ServerRole_NamesCsv",
                        "@In_Environment_NamesCsv"
                   )
        )
        SELECT * FROM Servers ORDER BY "Server_Name";
        """,
        """
        WITH Servers AS (
            SELECT * 
              FROM "Servers_SearchServers_FilterServers"
                   (
                        "@Has_ServerRole_Id",
                        "@In_Environment_Id",
                        "@Server_NamesCsv",
                        "@Has_ServerRole_NamesCsv",
                        "@In_Environment_NamesCsv"
                   )
        )
        SELECT * 
          FROM "ServerRoleServers_Slim" SR 
         WHERE SR."Server_Id" IN (SELECT "Server_Id" FROM Servers);
        """,
        """
        WITH Servers AS (
            SELECT * 
              FROM "Servers_SearchServers_FilterServers"
                   (
                        "@Has_ServerRole_Id",
                        "@In_Environment_Id",
                        "@Server_NamesCsv",
                        "@Has_ServerRole_NamesCsv",
                        "@In_Environment_NamesCsv"
                   )
        )
        SELECT * 
          FROM "EnvironmentServers" ES
         WHERE ES."Server_Id" IN (SELECT "Server_Id" FROM Servers);
        """,
        """
        WITH Servers AS (
            SELECT * 
              FROM "Servers_SearchServers_FilterServers"
                   (
                        "@Has_ServerRole_Id",
                        "@In_Environment_Id",
                        "@Server_NamesCsv",
                        "@Has_ServerRole_NamesCsv",
                        "@In_Environment_NamesCsv"
                   )
        ),
        ServerRoleServers AS (
            SELECT * 
              FROM "ServerRoleServers_Slim" SR 
             WHERE SR."Server_Id" IN (SELECT "Server_Id" FROM Servers)
        )
        SELECT * FROM "ServerRoles_Slim" WHERE "ServerRole_Id" IN (SELECT "ServerRole_Id" FROM ServerRoleServers);
        """,
        """
        WITH Servers AS (
            SELECT * 
              FROM "Servers_SearchServers_FilterServers"
                   (
                        "@Has_ServerRole_Id",
                        "@In_Environment_Id",
                        "@Server_NamesCsv",
                        "@Has_ServerRole_NamesCsv",
                        "@In_Environment_NamesCsv"
                   )
        ),
        EnvironmentServers AS (
            SELECT * 
              FROM "EnvironmentServers" ES
             WHERE ES."Server_Id" IN (SELECT "Server_Id" FROM Servers)
        )
        SELECT * FROM "Environments_Slim" WHERE "Environment_Id" IN (SELECT "Environment_Id" FROM EnvironmentServers);
        """
    ];


    /// <summary>
    /// Any stored procedure name listed here skips the database function of that name and runs the
    /// inline scripts instead.
    /// </summary>
    internal static readonly FrozenDictionary<string, string[]> StoredProcOverrides = new Dictionary<string, string[]>()
    {
        { "Servers_GetServer", Servers_GetServer },
        { "Servers_SearchServers", Servers_SearchServers },
        { "Infrastructure_GetInfrastructure", Infrastructure_GetInfrastructure }
    }.ToFrozenDictionary();
    /// <summary>
    /// Holds the parsed scripts per name, filled on first use by CreateCommand.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string[]> ParsedStoredProcOverrides = new();

    /// <summary>
    /// Wraps a single prepared command. When it has output parameters, executing a reader captures
    /// the first row so CopyOutputValues can hand the values back.
    /// </summary>
    sealed class PostgresCommand : IGenericDbCommand
    {
        private List<object?>? returnValues;
        private readonly bool hasOutParams;
        private readonly NpgsqlCommand command;

        public PostgresCommand(NpgsqlCommand command, string sprocName, bool hasOutParams)
        {
            this.hasOutParams = hasOutParams;
            this.command = command;
            this.Name = sprocName;
        }
        public string Name { get; }
        public DbConnection? Connection { get => this.command.Connection; set => this.command.Connection = (NpgsqlConnection?)value; }
        public DbTransaction? Transaction { get => this.command.Transaction; set => this.command.Transaction = (NpgsqlTransaction?)value; }

        /// <summary>
        /// Assigns captured columns in order to the Output and InputOutput arguments only. For
        /// arguments (in A, out B, out C) and a row (5, true), B gets 5 and C gets a YNIndicator
        /// made from true. Without a captured row nothing is assigned.
        /// </summary>
        public void CopyOutputValues(ReadOnlySpan<GenericDbParameter> args)
        {
            int i = 0;
            foreach (var arg in args)
            {
                if ((arg.Direction == ParameterDirection.Output || arg.Direction == ParameterDirection.InputOutput)
                    && this.returnValues is not null && i < this.returnValues.Count)
                {
                    object? val = this.returnValues[i++];
                    arg.Value = (val is bool b) ? (YNIndicator)b : val;
                }
            }
        }

        /// <summary>
        /// Cancel does nothing for a single command, unlike the batch wrapper, which forwards it.
        /// </summary>
        void IGenericDbCommand.Cancel() { }
        public void Dispose()
        {
            this.command.Dispose();
        }
        public ValueTask DisposeAsync()
        {
            return this.command.DisposeAsync();
        }

        /// <summary>
        /// With output parameters the first row is consumed to capture their values, so the
        /// returned reader starts after that row. If capturing fails, the reader is closed before
        /// the exception is rethrown.
        /// </summary>
        public IGenericDbReader ExecuteReader()
        {
            var reader = this.command.ExecuteReader();
            try
            {
                if (this.hasOutParams && reader.Read())
                {
                    this.returnValues = [];
                    for (int i = 0; i < reader.FieldCount; i++)
                        this.returnValues.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                }
                return new Reader(reader);
            }
            catch
            {
                reader.Close();
                throw;
            }
        }
        /// <summary>
        /// Asynchronous twin of ExecuteReader with the same first-row capture and close-on-failure
        /// rule.
        /// </summary>
        public async Task<IGenericDbReader> ExecuteReaderAsync(CancellationToken cancellationToken = default)
        {
            var reader = await this.command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (this.hasOutParams && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    this.returnValues = [];
                    for (int i = 0; i < reader.FieldCount; i++)
                        this.returnValues.Add(await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false) ? null : reader.GetValue(i));
                }
                return new Reader(reader);
            }
            catch
            {
                reader.Close();
                throw;
            }
        }
    }
    /// <summary>
    /// Wraps a batch of inline scripts. It returns one result set per script, in script order, and
    /// it has no output values.
    /// </summary>
    sealed class PostgresBatchCommand : IGenericDbCommand
    {
        private readonly NpgsqlBatch batch;
        public PostgresBatchCommand(NpgsqlBatch batch, string sprocName)
        {
            this.batch = batch;
            this.Name = sprocName;
        }

        public string Name { get; }
        public DbConnection? Connection { get => this.batch.Connection; set => this.batch.Connection = (NpgsqlConnection?)value; }
        public DbTransaction? Transaction { get => this.batch.Transaction; set => this.batch.Transaction = (NpgsqlTransaction?)value; }

        public void Cancel()
        {
            this.batch.Cancel();
        }
        public void CopyOutputValues(ReadOnlySpan<GenericDbParameter> args) { /* no output values */ }

        public void Dispose()
        {
            this.batch.Dispose();
        }
        public ValueTask DisposeAsync()
        {
            return this.batch.DisposeAsync();
        }
        
        public IGenericDbReader ExecuteReader()
        {
            var reader = this.batch.ExecuteReader();
            try
            {
                return new PostgresDatabaseContext.Reader(reader);
            }
            catch
            {
                reader.Close();
                throw;
            }
        }
        public async Task<IGenericDbReader> ExecuteReaderAsync(CancellationToken cancellationToken = default)
        {
            var reader = await this.batch.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return new PostgresDatabaseContext.Reader(reader);
            }
            catch
            {
                reader.Close();
                throw;
            }
        }
    }
    /// <summary>
    /// Reads YNIndicator values from PostgreSQL boolean columns, the reverse of the bool conversion
    /// applied to parameters.
    /// </summary>
    sealed class Reader : GenericDbReader<NpgsqlDataReader>
    {
        public Reader(NpgsqlDataReader reader) : base(reader)
        {
        }

        public override YNIndicator GetYNIndicator(int ordinal) => (YNIndicator)this.Reader.GetBoolean(ordinal);
    }

    /// <summary>
    /// Fills values into a collection built by CreateParameters, matched by index, so both must see
    /// the same arguments in the same order. Table-valued input becomes JSON, YNIndicator becomes
    /// bool, strings lose NUL characters, and null becomes DBNull.
    /// </summary>
    internal static void CopyParameters(scoped ReadOnlySpan<GenericDbParameter> parameters, NpgsqlParameterCollection collection) 
    {
        for (int i = 0; i < parameters.Length; i++)
        {
            var param = collection[i];
            var arg  = parameters[i];
            param.Value = (arg.Structured, arg.Value) switch
                {
                    (true, IEnumerable<ITableValuedInput> m) => BuildJson(m.Select(i => i.ToSqlDataRecord())),
                    (true, IEnumerable<SqlDataRecord> r) => BuildJson(r),
                    (_, YNIndicator b) => (bool)b,
                    (_, string s) => StrikeNulls(s),
                    _ => parameters[i].Value ?? DBNull.Value
                };
        }
    }
    /// <summary>
    /// Chooses each parameter's type: table-valued input uses jsonb, strings of unbounded size
    /// (Size -1) use text, and everything else uses the GetDbType mapping. Returns true when any
    /// argument is Output or InputOutput.
    /// </summary>
    internal static bool CreateParameters(ReadOnlySpan<GenericDbParameter> parameters, NpgsqlParameterCollection collection)
    {
        var hasOutParams = false;

        foreach (var arg in parameters)
        {
            if (arg.Structured)
            {
                collection.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Jsonb });
            }
            else if ((arg.DbType == DbType.AnsiString || arg.DbType == DbType.String) && arg.Size == -1)
            {
                collection.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text });
            }
            else
            {
                collection.Add(new NpgsqlParameter { NpgsqlDbType = GetDbType(arg.DbType, arg.Name) });
            }

            hasOutParams |= arg.Direction is ParameterDirection.Output or ParameterDirection.InputOutput;
        }

        return hasOutParams;
    }

    internal static NpgsqlDbType GetDbType(DbType type, string columnName) => type switch
    {
        DbType.String or DbType.AnsiString => NpgsqlDbType.Varchar,
        DbType.StringFixedLength or DbType.AnsiStringFixedLength => columnName.EndsWith("_Indicator") ? NpgsqlDbType.Boolean : NpgsqlDbType.Char,
        DbType.Int32 => NpgsqlDbType.Integer,
        DbType.Int64 => NpgsqlDbType.Bigint,
        DbType.Xml => NpgsqlDbType.Xml,
        DbType.Binary => NpgsqlDbType.Bytea,
        DbType.Decimal => NpgsqlDbType.Numeric,
        DbType.DateTime or DbType.DateTimeOffset => NpgsqlDbType.TimestampTz,
        _ => throw new NotImplementedException(),
    };
}
