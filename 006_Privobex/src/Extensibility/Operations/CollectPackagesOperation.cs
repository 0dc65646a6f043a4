#nullable enable
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Extensibility.Configurations;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// Collects the packages of one type (<see cref="PackageType"/>) installed on a server.
/// </summary>
public abstract class CollectPackagesOperation : CollectOperation
{
    private readonly List<PackageConfiguration> collected = [];

    public abstract string PackageType { get; }

    public sealed override async Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context)
    {
        // Cleared first so that a reused instance lists only packages from the latest collection.
        this.collected.Clear();
        this.collected.AddRange(await this.CollectPackagesAsync(context).ConfigureAwait(false));
        // Returns null: the packages are read through EnumerateCollectedPackages, not as one
        // collected configuration.
        return null;
    }

    public IEnumerable<PackageConfiguration> EnumerateCollectedPackages() => this.collected;

    protected abstract Task<IEnumerable<PackageConfiguration>> CollectPackagesAsync(IOperationCollectionContext context);
}
