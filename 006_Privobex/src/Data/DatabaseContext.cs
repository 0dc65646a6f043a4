using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// Runs stored procedures through an engine-specific subclass. Without keepConnection each call
/// opens and closes its own connection (so a shared instance may be used from several threads);
/// with it, one connection is opened on first use and kept until the context is disposed or a
/// transaction ends. A transaction keeps its connection until it is committed or rolled back.
/// </summary>
public abstract class DatabaseContext : IDisposable
{
    private readonly bool keepConnection;
    private DbConnection? connection;
    private DbTransaction? transaction;
    private bool disposed;

    protected DatabaseContext() : this(false)
    {
    }
    protected DatabaseContext(bool keepConnection)
    {
        this.keepConnection = keepConnection;
    }

    /// <summary>
    /// When true, the engine records <see cref="UserName"/> on each connection it opens.
    /// </summary>
    public virtual bool EnableUserContext => true;
    public virtual string? UserName => null;

    /// <summary>
    /// Returns an open connection.
    /// </summary>
    protected abstract DbConnection CreateConnection();
    protected abstract Task<DbConnection> CreateConnectionAsync();
    protected abstract IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection);
    protected virtual string GetConnectionString() => throw new InvalidOperationException("No database connection string is configured.");

    public void ExecuteNonQuery(string storedProcName, GenericDbParameter[] args)
    {
        using var reader = this.Execute(storedProcName, args, DatabaseCommandReturnType.NonQuery);
        reader.CopyOutputValues(args);
    }
    public async Task ExecuteNonQueryAsync(string storedProcName, GenericDbParameter[] args)
    {
        await using var reader = await this.ExecuteAsync(storedProcName, args, DatabaseCommandReturnType.NonQuery).ConfigureAwait(false);
        reader.CopyOutputValues(args);
    }

    /// <summary>
    /// Runs the procedure and returns the value of its output argument at <paramref name="columnIndex"/>
    /// (the argument's position in <paramref name="args"/>).
    /// </summary>
    public T ExecuteScalar<T>(string storedProcName, GenericDbParameter[] args, int columnIndex)
    {
        this.ExecuteNonQuery(storedProcName, args);
        return ConvertValue<T>(args[columnIndex].Value);
    }
    public async Task<T> ExecuteScalarAsync<T>(string storedProcName, GenericDbParameter[] args, int columnIndex)
    {
        await this.ExecuteNonQueryAsync(storedProcName, args).ConfigureAwait(false);
        return ConvertValue<T>(args[columnIndex].Value);
    }

    /// <summary>
    /// Returns the first row of the first result set, or null when there is none.
    /// </summary>
    public T? ExecuteRow<T>(string storedProcName, GenericDbParameter[] args)
    {
        using var reader = this.Execute(storedProcName, args, DatabaseCommandReturnType.Query);
        var row = reader.Read() ? RowMapper<T>.Create(reader).ReadRow(reader) : default;
        reader.CopyOutputValues(args);
        return row;
    }
    public async Task<T?> ExecuteRowAsync<T>(string storedProcName, GenericDbParameter[] args)
    {
        await using var reader = await this.ExecuteAsync(storedProcName, args, DatabaseCommandReturnType.Query).ConfigureAwait(false);
        var row = await reader.ReadAsync().ConfigureAwait(false) ? RowMapper<T>.Create(reader).ReadRow(reader) : default;
        reader.CopyOutputValues(args);
        return row;
    }

    /// <summary>
    /// Reads the whole first result set before returning, so the connection is free again when the
    /// caller starts enumerating.
    /// </summary>
    public IEnumerable<T> EnumerateTable<T>(string storedProcName, GenericDbParameter[] args)
    {
        using var reader = this.Execute(storedProcName, args, DatabaseCommandReturnType.Table);
        var rows = ReadAndAdvance<T>(reader);
        reader.CopyOutputValues(args);
        return rows;
    }
    public async Task<IList<T>> ExecuteTableAsync<T>(string storedProcName, GenericDbParameter[] args)
    {
        await using var reader = await this.ExecuteAsync(storedProcName, args, DatabaseCommandReturnType.Table).ConfigureAwait(false);
        var rows = await ReadAndAdvanceAsync<T>(reader).ConfigureAwait(false);
        reader.CopyOutputValues(args);
        return rows;
    }

    public GenericDbCommandReader Execute(string storedProcName) => this.Execute(storedProcName, [], DatabaseCommandReturnType.Query);
    /// <summary>
    /// Runs the procedure and returns its reader, which the caller must dispose.
    /// </summary>
    public GenericDbCommandReader Execute(string storedProcName, GenericDbParameter[] args, DatabaseCommandReturnType returnType)
    {
        var (connection, owned) = this.GetConnection();
        IGenericDbCommand? command = null;
        try
        {
            command = this.CreateCommand(storedProcName, args, returnType, connection);
            command.Transaction = this.transaction;
            return new GenericDbCommandReader(command, command.ExecuteReader(), owned ? connection : null);
        }
        catch
        {
            command?.Dispose();
            if (owned)
                connection.Dispose();
            throw;
        }
    }
    public async Task<GenericDbCommandReader> ExecuteAsync(string storedProcName, GenericDbParameter[] args, DatabaseCommandReturnType returnType)
    {
        var (connection, owned) = await this.GetConnectionAsync().ConfigureAwait(false);
        IGenericDbCommand? command = null;
        try
        {
            command = this.CreateCommand(storedProcName, args, returnType, connection);
            command.Transaction = this.transaction;
            return new GenericDbCommandReader(command, await command.ExecuteReaderAsync().ConfigureAwait(false), owned ? connection : null);
        }
        catch
        {
            if (command is not null)
                await command.DisposeAsync().ConfigureAwait(false);
            if (owned)
                await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads the current result set into a list and moves the reader to the next one.
    /// </summary>
    public static IList<T> ReadAndAdvance<T>(IGenericDbReader reader)
    {
        var rows = new List<T>();
        var map = RowMapper<T>.Create(reader);
        while (reader.Read())
            rows.Add(map.ReadRow(reader));
        reader.NextResult();
        return rows;
    }
    public static async Task<IList<T>> ReadAndAdvanceAsync<T>(IGenericDbReader reader)
    {
        var rows = new List<T>();
        var map = RowMapper<T>.Create(reader);
        while (await reader.ReadAsync().ConfigureAwait(false))
            rows.Add(map.ReadRow(reader));
        await reader.NextResultAsync().ConfigureAwait(false);
        return rows;
    }

    public void BeginTransaction()
    {
        if (this.transaction is not null)
            throw new InvalidOperationException("A transaction is already in progress.");

        this.connection ??= this.CreateConnection();
        this.transaction = this.connection.BeginTransaction();
    }
    public void CommitTransaction()
    {
        var transaction = this.transaction ?? throw new InvalidOperationException("No transaction is in progress.");
        transaction.Commit();
        this.EndTransaction();
    }
    public void RollbackTransaction()
    {
        var transaction = this.transaction ?? throw new InvalidOperationException("No transaction is in progress.");
        transaction.Rollback();
        this.EndTransaction();
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// A transaction still open here is rolled back.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (this.disposed)
            return;

        this.disposed = true;
        if (disposing)
        {
            this.transaction?.Dispose();
            this.transaction = null;
            this.connection?.Dispose();
            this.connection = null;
        }
    }

    /// <summary>
    /// The transaction's connection is closed too (a later call opens a new one), so a context that
    /// is not disposed after its transaction holds no connection.
    /// </summary>
    private void EndTransaction()
    {
        this.transaction!.Dispose();
        this.transaction = null;
        this.connection!.Dispose();
        this.connection = null;
    }

    private (DbConnection Connection, bool Owned) GetConnection()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        if (this.transaction is not null)
            return (this.connection!, false);
        if (!this.keepConnection)
            return (this.CreateConnection(), true);

        if (this.connection is { State: not ConnectionState.Open })
        {
            this.connection.Dispose();
            this.connection = null;
        }
        return (this.connection ??= this.CreateConnection(), false);
    }
    private async Task<(DbConnection Connection, bool Owned)> GetConnectionAsync()
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        if (this.transaction is not null)
            return (this.connection!, false);
        if (!this.keepConnection)
            return (await this.CreateConnectionAsync().ConfigureAwait(false), true);

        if (this.connection is { State: not ConnectionState.Open })
        {
            await this.connection.DisposeAsync().ConfigureAwait(false);
            this.connection = null;
        }
        return (this.connection ??= await this.CreateConnectionAsync().ConfigureAwait(false), false);
    }

    private static T ConvertValue<T>(object? value) => (T)DbValue.Convert(value, typeof(T))!;
}
