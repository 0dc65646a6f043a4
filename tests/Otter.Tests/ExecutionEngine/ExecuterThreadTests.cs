#nullable enable
using System.ComponentModel;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Xunit;

namespace Otter.Tests.ExecutionEngine;

public class ExecuterThreadTests
{
    /// <summary>
    /// Covers a header line, variables, a named block, an operation with an unnamed argument, a
    /// named argument and an output variable, try/catch, and an if.
    /// </summary>
    private const string Script = """
        ##AH:Description Greets
        set $name = World;
        set $greeting = none;

        # Greeting
        {
            Greet Hello $name (Suffix: !, Result => $greeting);
            try
            {
                Greet fail;
            }
            catch
            {
                Log-Warning caught;
            }
        }

        if $greeting != none
        {
            Log-Information Got $greeting;
        }
        """;

    [Fact]
    public async Task ParsesAndRunsVariablesBlocksAndOperations()
    {
        var output = Compiler.CompileText(Script);
        Assert.Empty(output.Errors);
        // The header comes back without its "##AH:" prefix.
        Assert.Equal(["Description Greets"], output.AdditionalHeaders);

        var host = new TestHost();
        var thread = new ExecuterThread(new AnonymousBlockStatement(output.Script!), host);
        await thread.ExecuteAsync();

        // "fail" is greeted too. The operation runs, and its Error result is then handled by the
        // catch block.
        Assert.Equal(["Hello World!", "fail"], host.Greeted);
        Assert.Contains("Information: Got Hello World!", host.Messages);
        Assert.Contains("Warning: caught", host.Messages);
        // The failure inside try does not end the thread at Error.
        Assert.Equal(ExecutionStatus.Warning, thread.CurrentStatus);
    }

    [Fact]
    public void WritesScriptsThatCompileToTheSameText()
    {
        // The first written text is compared with its own rewrite, not with the hand-written
        // script, whose layout can differ. Writing must be stable after one round.
        var first = Write(Compiler.CompileText(Script).Script!);
        var second = Compiler.CompileText(first);
        Assert.Empty(second.Errors);
        Assert.Equal(first, Write(second.Script!));
        // The unnamed argument is written before the parenthesised named ones.
        Assert.Contains("Greet Hello $name (", first);
    }

    private static string Write(ScopedStatementBlock block)
    {
        using var text = new StringWriter();
        block.Write(new ScriptWriter(text));
        return text.ToString();
    }

    /// <summary>
    /// The unnamed argument ("Hello World" after expansion, or "fail") fills Text.
    /// </summary>
    [DefaultProperty(nameof(Text))]
    private sealed class GreetOperation
    {
        [ScriptAlias("Text")]
        public string? Text { get; set; }
        [ScriptAlias("Suffix")]
        public string? Suffix { get; set; }
        [ScriptAlias("Result")]
        public string? Result { get; set; }
    }

    /// <summary>
    /// Every action that reaches ExecuteActionAsync is run as a Greet, whatever its name. Log lines
    /// are kept as "Level: message".
    /// </summary>
    private sealed class TestHost : IExecutionHostEnvironment
    {
        public List<string> Greeted { get; } = [];
        public List<string> Messages { get; } = [];
        public object? DefaultExternalContext => null;

        public ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope? parent) => new Scope(this, current, parent);

        public IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context) => new Variables(context);

        public async Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            var operation = new GreetOperation();
            await ScriptPropertyMapper.SetPropertiesAsync(operation, actionStatement, context);
            // Result must be set before ReadOutputs, which copies it into $greeting through
            // "Result => $greeting".
            operation.Result = operation.Text + operation.Suffix;
            this.Greeted.Add(operation.Result);
            ScriptPropertyMapper.ReadOutputs(operation, actionStatement.OutArguments, context);
            // Error for "fail" exercises the try/catch.
            return operation.Text == "fail" ? ExecutionStatus.Error : ExecutionStatus.Normal;
        }

        public Task<object?> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext) => Task.FromResult<object?>(null);
        public Task<NamedTemplate?> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context) => Task.FromResult<NamedTemplate?>(null);
        public Task<IRuntimeVariable?> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context) => Task.FromResult<IRuntimeVariable?>(null);

        private sealed class Scope(TestHost host, ScopeIdentifier current, ActiveNamedScope? parent) : ActiveNamedScope(current, parent)
        {
            public override void Log(LogLevel level, string message) => host.Messages.Add($"{level}: {message}");
        }

        /// <summary>
        /// Variables come only from the executer context. No function is known, so every function
        /// lookup gives null.
        /// </summary>
        private sealed class Variables(IExecuterContext context) : IVariableEvaluationContext
        {
            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName) => context.GetVariableValue(variableName);
            public ValueTask<RuntimeValue?> TryGetVariableValueAsync(RuntimeVariableName variableName) => new(context.GetVariableValue(variableName));
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => null;
            public ValueTask<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => new((RuntimeValue?)null);
        }
    }
}
