/*
 * Builds a database context that picks a SQL Server or Postgres backend once, at construction, and
 * forwards connection and command creation to it. Each backend is a private nested context that
 * reads its connection string, user name and user-context flag back from the outer instance, so
 * concrete subclasses configure one class and get either backend. Disposal releases the inner
 * context before the outer one.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics.Metrics;
using Privobex.Data;

namespace Privobex.Otter.Data;
public abstract class VirtualDatabaseContext : DatabaseContext
{
    /// <summary>
    /// Set once in the constructor and used for every connection and command, so the backend cannot
    /// change for the lifetime of this instance.
    /// </summary>
    private readonly IVirtualContext innerContext;

    protected VirtualDatabaseContext()
    {
        this.innerContext = this.CreateInnerContext(false);
    }
    protected VirtualDatabaseContext(bool keepConnection) : base(keepConnection)
    {
        this.innerContext = this.CreateInnerContext(keepConnection);
    }

    /// <summary>
    /// The inner context is disposed whatever the value of disposing, and before the base class
    /// releases its own state.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        this.innerContext.Dispose();
        base.Dispose(disposing);
    }

    protected override IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => this.innerContext.CreateCommand(storedProcName, parameters, returnType, connection);
    protected override DbConnection CreateConnection() => this.innerContext.CreateConnection();
    protected override Task<DbConnection> CreateConnectionAsync() => this.innerContext.CreateConnectionAsync();

    /// <summary>
    /// SQL Server is chosen only when Postgres is not enabled and a connection string is present;
    /// otherwise Postgres is used. For example, PostgresEnabled false with an empty
    /// ConnectionString still yields a PostgresContext.
    /// </summary>
    private IVirtualContext CreateInnerContext(bool keepConnection) => !SharedConfig.PostgresEnabled && !string.IsNullOrEmpty(SharedConfig.ConnectionString)
        ? new SqlContext(keepConnection, this)
        : new PostgresContext(keepConnection, this);

    private sealed class SqlContext : SqlServerDatabaseContext, IVirtualContext
    {
        private readonly VirtualDatabaseContext outerContext;
        public SqlContext(bool keepConnection, VirtualDatabaseContext outerContext) : base(keepConnection)
        {
            this.outerContext = outerContext;
        }

        /// <summary>
        /// Forwarding to the outer context lets the concrete subclass's overrides decide these
        /// values for the backend.
        /// </summary>
        public override bool EnableUserContext => this.outerContext.EnableUserContext;

        public override string UserName => this.outerContext.UserName;

        /// <summary>
        /// The base qualifier is required: these public methods hide the protected base members of
        /// the same signature, so an unqualified call would recurse into itself.
        /// </summary>
        public DbConnection CreateConnection() => base.CreateConnection();
        public Task<DbConnection> CreateConnectionAsync() => base.CreateConnectionAsync();
        public IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => base.CreateCommand(storedProcName, parameters, returnType, connection);

        protected override string GetConnectionString() => this.outerContext.GetConnectionString();
    }

    private sealed class PostgresContext : PostgresDatabaseContext, IVirtualContext
    {
        private readonly VirtualDatabaseContext outerContext;
        public PostgresContext(bool keepConnection, VirtualDatabaseContext outerContext) : base(keepConnection)
        {
            this.outerContext = outerContext;
        }

        public override bool EnableUserContext => this.outerContext.EnableUserContext;

        public override string UserName => this.outerContext.UserName;

        public DbConnection CreateConnection() => base.CreateConnection();
        public Task<DbConnection> CreateConnectionAsync() => base.CreateConnectionAsync();
        public IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection) => base.CreateCommand(storedProcName, parameters, returnType, connection);

        protected override string GetConnectionString() => this.outerContext.GetConnectionString();
    }

    /// <summary>
    /// Gives the outer class one field type for either backend and makes the protected creation
    /// methods callable from outside the backend class.
    /// </summary>
    private interface IVirtualContext : IDisposable
    {
        DbConnection CreateConnection();
        Task<DbConnection> CreateConnectionAsync();
        IGenericDbCommand CreateCommand(string storedProcName, ReadOnlySpan<GenericDbParameter> parameters, DatabaseCommandReturnType returnType, DbConnection connection);
    }
}
