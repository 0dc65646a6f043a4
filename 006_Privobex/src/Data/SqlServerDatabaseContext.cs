using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Runs stored procedures on SQL Server; Y/N flags are CHAR(1) and table-valued arguments are
/// structured parameters.
/// </summary>
public abstract class SqlServerDatabaseContext : DatabaseContext
{
    protected SqlServerDatabaseContext()
    {
    }
    protected SqlServerDatabaseContext(bool keepConnection) : base(keepConnection)
    {
    }

    protected override DbConnection CreateConnection()
    {
        var connection = new SqlConnection(this.GetConnectionString());
        try
        {
            // The session user is set right after opening, before any command runs. If that fails,
            // the connection is disposed and the error rethrown.
            connection.Open();
            using (var command = this.CreateSetUserCommand(connection))
                command?.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }
    protected override async Task<DbConnection> CreateConnectionAsync()
    {
        var connection = new SqlConnection(this.GetConnectionString());
        try
        {
            await connection.OpenAsync().ConfigureAwait(false);
            using (var command = this.CreateSetUserCommand(connection))
            {
                if (command is not null)
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection)
    {
        // A CommandTimeout of 0 means SqlClient never times out these procedure calls.
        var command = new SqlCommand(storedProcName, (SqlConnection)connection) { CommandType = CommandType.StoredProcedure, CommandTimeout = 0 };
        foreach (var arg in parameters)
        {
            // Exactly one parameter is added per argument, in order. CopyOutputValues relies on
            // that to find outputs by position.
            var p = new SqlParameter { ParameterName = arg.Name, Direction = arg.Direction };
            if (arg.Structured)
            {
                p.SqlDbType = SqlDbType.Structured;
                // Records are copied into a list now so they can be counted. A value of any other
                // type is sent as an empty table.
                var records = arg.Value switch
                {
                    IEnumerable<ITableValuedInput> rows => rows.Select(r => r.ToSqlDataRecord()).ToList(),
                    IEnumerable<SqlDataRecord> rows => rows.ToList(),
                    _ => []
                };
                // SqlClient rejects an empty sequence of records; null sends an empty table.
                p.Value = records.Count > 0 ? records : null;
            }
            else
            {
                // Size is always applied for non-structured arguments, including for input-only
                // values.
                p.DbType = arg.DbType;
                p.Size = arg.Size;
                // A plain null Value would make SqlClient treat the parameter as not supplied, so
                // null is sent as DBNull, which means SQL NULL.
                p.Value = arg.Value switch
                {
                    null => DBNull.Value,
                    YNIndicator yn => yn.ToString(),
                    var v => v
                };
            }
            command.Parameters.Add(p);
        }
        // The command keeps the procedure name for Name; the connection comes from the SqlCommand.
        return new SqlServerCommand(command, storedProcName);
    }

    /// <summary>
    /// Stores the user name in the session context ("UserName") for procedures to read.
    /// </summary>
    private SqlCommand? CreateSetUserCommand(SqlConnection connection)
    {
        if (!this.EnableUserContext)
            return null;
        var userName = this.UserName;
        // No session value is set when the name is null or empty, so procedures then find no
        // UserName.
        if (string.IsNullOrEmpty(userName))
            return null;

        var command = new SqlCommand("sp_set_session_context", connection) { CommandType = CommandType.StoredProcedure };
        // Procedures must read the value back under this exact key.
        command.Parameters.AddWithValue("@key", "UserName");
        command.Parameters.AddWithValue("@value", userName);
        return command;
    }

    private sealed class SqlServerCommand(SqlCommand command, string name) : IGenericDbCommand
    {
        public string Name { get; } = name;
        public DbConnection? Connection { get => command.Connection; set => command.Connection = (SqlConnection?)value; }
        public DbTransaction? Transaction { get => command.Transaction; set => command.Transaction = (SqlTransaction?)value; }

        public void Cancel() => command.Cancel();

        /// <summary>
        /// Output values are available only after the reader has been closed.
        /// </summary>
        public void CopyOutputValues(ReadOnlySpan<GenericDbParameter> args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.Direction is ParameterDirection.Output or ParameterDirection.InputOutput or ParameterDirection.ReturnValue)
                {
                    // Index i matches the argument because CreateCommand added the parameters in
                    // the same order.
                    var value = command.Parameters[i].Value;
                    // DBNull becomes null, so callers see the same null that DbValue.Convert
                    // treats as missing.
                    arg.Value = value is DBNull ? null : value;
                }
            }
        }

        public IGenericDbReader ExecuteReader() => new Reader(command.ExecuteReader());
        public async Task<IGenericDbReader> ExecuteReaderAsync(CancellationToken cancellationToken = default) => new Reader(await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false));

        public void Dispose() => command.Dispose();
        public ValueTask DisposeAsync() => command.DisposeAsync();
    }

    private sealed class Reader(SqlDataReader reader) : GenericDbReader<SqlDataReader>(reader);
}
