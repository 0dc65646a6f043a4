using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Xunit;

namespace Otter.Tests.Agents;

/// <summary>
/// Scans this test assembly as the core, so the operations nested below are the only components
/// found.
/// </summary>
public class ExtensionsManagerTests
{
    [Fact]
    public void FindsComponentsOfExtensibleTypesAndAppliesTheFilter()
    {
        // The filter keeps a component with no AppliesTo attribute, or one whose products include
        // Otter. OtherProductOperation names only BuildMaster, so it is dropped.
        var manager = new PrivobexExtensionsManager(new ExtensionsManagerConfiguration
        {
            Core = typeof(ExtensionsManagerTests).Assembly,
            ExtensibleTypes = [typeof(Operation)],
            ComponentFilter = c => c.ComponentType.GetCustomAttributes(typeof(AppliesToAttribute), false) is not [AppliesToAttribute a] || a.Products.HasFlag(PrivobexProduct.Otter)
        });
        manager.Initialize([]);

        var operations = manager.GetComponentsByBaseClass<Operation>().Select(c => c.ComponentType).ToList();

        Assert.Contains(typeof(SampleOperation), operations);
        Assert.DoesNotContain(typeof(OtherProductOperation), operations);
        // The Obsolete operation is expected to be hidden by default and returned only when
        // IncludeDisabled is asked for.
        Assert.DoesNotContain(typeof(ObsoleteSampleOperation), operations);
        Assert.Contains(typeof(ObsoleteSampleOperation), manager.GetComponentsByBaseClass<Operation>(ExtensionComponentFilterOptions.IncludeDisabled).Select(c => c.ComponentType));
        // The base type reported is the extensible type Operation, not the direct base
        // ExecuteOperation.
        Assert.Equal(typeof(Operation), manager.GetComponentBaseType(typeof(SampleOperation)));
    }

    [ScriptAlias("Sample-Operation")]
    public sealed class SampleOperation : ExecuteOperation
    {
        public override Task ExecuteAsync(IOperationExecutionContext context) => Task.CompletedTask;
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) => null!;
    }

    [AppliesTo(PrivobexProduct.BuildMaster)]
    public sealed class OtherProductOperation : ExecuteOperation
    {
        public override Task ExecuteAsync(IOperationExecutionContext context) => Task.CompletedTask;
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) => null!;
    }

    [Obsolete]
    public sealed class ObsoleteSampleOperation : ExecuteOperation
    {
        public override Task ExecuteAsync(IOperationExecutionContext context) => Task.CompletedTask;
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) => null!;
    }
}
