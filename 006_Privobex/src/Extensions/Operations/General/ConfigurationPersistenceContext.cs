#nullable enable
using System;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.Configurations;
using Privobex.Serialization;

namespace Privobex.Extensions.Operations.General;

/// <summary>
/// Where collected configuration and its drift status are recorded for a server.
/// </summary>
public abstract class ConfigurationPersistenceContext
{
    /// <summary>
    /// Server and role ids may be null; the logger is required.
    /// </summary>
    protected ConfigurationPersistenceContext(int? serverId, int executionId, int? serverRoleId, ILogSink logger)
    {
        this.ServerId = serverId;
        this.ExecutionId = executionId;
        this.ServerRoleId = serverRoleId;
        this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public int? ServerId { get; }
    public int ExecutionId { get; }
    public int? ServerRoleId { get; }
    public ILogSink Logger { get; }

    public abstract Task StoreConfigurationValueAsync(string typeName, string key, string? value);
    public abstract Task SetConfigurationStatusAsync(string typeName, string key, ConfigurationStatus status);

    /// <summary>
    /// Records <paramref name="configuration"/> under its type name and key.
    /// </summary>
    public Task StoreAsync(PersistedConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The whole configuration is stored as persisted-object XML under its own type name and
        // key, so callers need not pass them.
        return this.StoreConfigurationValueAsync(configuration.ConfigurationTypeName, configuration.ConfigurationKey, Persistence.SerializeToPersistedObjectXml(configuration));
    }
}
