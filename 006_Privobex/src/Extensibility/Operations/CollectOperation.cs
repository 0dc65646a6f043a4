#nullable enable
using System.Threading.Tasks;
using Privobex.Extensibility.Configurations;
using Privobex.Extensions.Operations.General;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An operation that only reads the current configuration of a server.
/// </summary>
public abstract class CollectOperation : Operation, ICollectingOperation
{
    public abstract Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context);

    public virtual Task StoreAsync(PersistedConfiguration configuration, ConfigurationPersistenceContext context) => context.StoreAsync(configuration);
}
