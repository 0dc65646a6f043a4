using System.Threading.Tasks;
using Privobex.Extensibility.Configurations;
using Privobex.Extensions.Operations.General;

namespace Privobex.Extensibility.Operations;

public interface IComparingOperation
{
    /// <summary>
    /// The desired configuration, as the operation's properties describe it.
    /// </summary>
    PersistedConfiguration GetConfigurationTemplate();
    /// <summary>
    /// Finds how the collected configuration differs from the template.
    /// </summary>
    Task<ComparisonResult> CompareAsync(PersistedConfiguration other, IOperationCollectionContext context);
    Task StoreAsync(PersistedConfiguration configuration, ConfigurationPersistenceContext context);
    /// <summary>
    /// Records, from the comparison result, whether the server matches the template.
    /// </summary>
    Task StoreConfigurationStatusAsync(PersistedConfiguration actual, ComparisonResult result, ConfigurationPersistenceContext context);
}
