#nullable enable
using System.Threading.Tasks;
using Privobex.Extensibility.Configurations;
using Privobex.Extensions.Operations.General;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// An operation that reads a server's configuration and stores what it read.
/// </summary>
public interface ICollectingOperation
{
    Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context);
    Task StoreAsync(PersistedConfiguration configuration, ConfigurationPersistenceContext context);
}
