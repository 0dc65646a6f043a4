#nullable enable
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Xunit;

namespace Otter.Tests.Extensibility;

public class EnsureOperationTests
{
    [Fact]
    public async Task ArgumentsOfAnEnsureOperationSetItsTemplateAndDriftIsTheTemplatesDifference()
    {
        // web01 is the unnamed argument, so it goes to Name through DefaultProperty.
        var output = Compiler.CompileText("Ensure-Sample web01 (Port: 8080);");
        Assert.Empty(output.Errors);

        var host = new TestHost();
        await new ExecuterThread(new AnonymousBlockStatement(output.Script!), host).ExecuteAsync();

        // Arguments of an ensure operation land in its configuration template.
        var template = Assert.IsType<SampleConfiguration>(host.Operation!.GetConfigurationTemplate());
        Assert.Equal("web01", template.Name);
        Assert.Equal(8080, template.Port);
        // The ConfigurationKey attribute on Name makes it the key.
        Assert.Equal("web01", template.ConfigurationKey);

        // Only Port differs (8080 against 80); the matching Name is not listed. CompareAsync is
        // given no context here.
        var result = await host.Operation.CompareAsync(new SampleConfiguration { Name = "web01", Port = 80 }, null!);
        Assert.Equal(["Port"], result.Differences.Select(d => d.Name));
        // The description is built from the statement alone, with config["Name"] taken from the
        // script's argument.
        Assert.Equal("Ensure web01", host.Description!.ShortDescription.ToString());
    }

    [DefaultProperty(nameof(Name))]
    public sealed class SampleConfiguration : PersistedConfiguration
    {
        [Privobex.Serialization.Persistent]
        [ConfigurationKey]
        [ScriptAlias("Name")]
        public string? Name { get; set; }
        [Privobex.Serialization.Persistent]
        [ScriptAlias("Port")]
        public int Port { get; set; }
    }

    [ScriptAlias("Ensure-Sample")]
    public sealed class EnsureSampleOperation : EnsureOperation<SampleConfiguration>
    {
        /// <summary>
        /// Collect and configure do nothing; only the template and the comparison are checked.
        /// </summary>
        public override Task<PersistedConfiguration?> CollectAsync(IOperationCollectionContext context) => Complete(null);
        public override Task ConfigureAsync(IOperationExecutionContext context) => Complete();
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) => new(new RichDescription("Ensure ", config["Name"]));
    }

    /// <summary>
    /// Keeps the last operation and its description so the test can inspect them after the run.
    /// </summary>
    private sealed class TestHost : IExecutionHostEnvironment
    {
        public EnsureSampleOperation? Operation { get; private set; }
        public ExtendedRichDescription? Description { get; private set; }
        public object? DefaultExternalContext => null;

        public ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope? parent) => new Scope(current, parent);
        public IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context) => new Variables(context);

        public async Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            this.Operation = new EnsureSampleOperation();
            this.Description = Privobex.Extensibility.Operations.Operation.GetDescription(typeof(EnsureSampleOperation), actionStatement);
            var state = new OperationInputState();
            await ScriptPropertyMapper.SetPropertiesAsync(this.Operation, actionStatement, context, state);
            return ExecutionStatus.Normal;
        }

        public Task<object?> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext) => Task.FromResult<object?>(null);
        public Task<NamedTemplate?> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context) => Task.FromResult<NamedTemplate?>(null);
        public Task<IRuntimeVariable?> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context) => Task.FromResult<IRuntimeVariable?>(null);

        private sealed class Scope(ScopeIdentifier current, ActiveNamedScope? parent) : ActiveNamedScope(current, parent)
        {
            /// <summary>
            /// Log lines are dropped; this test reads none.
            /// </summary>
            public override void Log(LogLevel level, string message)
            {
            }
        }

        private sealed class Variables(IExecuterContext context) : IVariableEvaluationContext
        {
            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName) => context.GetVariableValue(variableName);
            public ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName) => new(context.GetVariableValue(variableName));
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => null;
            public ValueTask<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => new((RuntimeValue?)null);
        }
    }
}
