#nullable enable
using System;
using System.Threading.Tasks;
using Privobex.Extensibility.Configurations;
using Privobex.Extensions.Operations.General;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An operation that collects a configuration, compares it with its template and, when they differ, configures the server.
/// </summary>
public abstract class EnsureOperation : Operation, ICollectingOperation, IComparingOperation, IExecutingOperation
{
    public static Task Complete() => Task.CompletedTask;
    public static Task<PersistedConfiguration?> Complete(PersistedConfiguration? configuration) => Task.FromResult(configuration);

    public abstract Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context);
    public abstract Task ConfigureAsync(IOperationExecutionContext context);
    public abstract PersistedConfiguration GetConfigurationTemplate();

    public virtual Task<ComparisonResult> CompareAsync(PersistedConfiguration other, IOperationCollectionContext context)
    {
        ArgumentNullException.ThrowIfNull(other);
        return this.GetConfigurationTemplate().CompareAsync(other, context);
    }
    /// <summary>
    /// Adds values beyond the operation's properties that make one run of the statement differ from another.
    /// </summary>
    public virtual void AddCustomInputStateValues(OperationInputState state)
    {
    }

    public virtual Task StoreAsync(PersistedConfiguration configuration, ConfigurationPersistenceContext context) => context.StoreAsync(configuration);
    public virtual Task StoreConfigurationStatusAsync(PersistedConfiguration actual, ComparisonResult result, ConfigurationPersistenceContext context)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(context);

        var template = this.GetConfigurationTemplate();
        return context.SetConfigurationStatusAsync(template.ConfigurationTypeName, template.ConfigurationKey, result.AreEqual ? ConfigurationStatus.Current : ConfigurationStatus.Drift);
    }

    Task IExecutingOperation.ExecuteAsync(IOperationExecutionContext context) => this.ConfigureAsync(context);
}

/// <summary>
/// An ensure operation whose template is a <typeparamref name="TConfiguration"/>, set from the statement's arguments.
/// </summary>
public abstract class EnsureOperation<TConfiguration> : EnsureOperation, ITemplateContainer<TConfiguration> where TConfiguration : PersistedConfiguration, new()
{
    public TConfiguration? Template { get; set; }

    public override PersistedConfiguration GetConfigurationTemplate() => this.Template ??= new TConfiguration();
}
