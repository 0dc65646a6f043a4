/*
 * Returns the current server's name from the operation context when available, otherwise looks it
 * up by the context's server id, and gives null when neither yields one.
 */
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

#nullable enable

namespace Privobex.Otter.Extensions.VariableFunctions.Execution;

[ScriptAlias("ServerName")]
[Description("Gets the name of the current server in context.")]
[Tag("servers")]
public sealed class ServerNameVariableFunction : ScalarVariableFunction
{
    protected override object? EvaluateScalar(IVariableFunctionContext context)
    {
        return (context as Privobex.Extensibility.Operations.IOperationExecutionContext)?.ServerName
            ?? Data.DB.Servers_GetServerSlim(context.ServerId, null)?.Server_Name
            ?? null;
    }
}
