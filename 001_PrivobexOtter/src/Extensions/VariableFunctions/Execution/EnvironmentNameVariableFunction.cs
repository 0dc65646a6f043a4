/*
 * Resolves the environment name for the current Otter context. It returns the stored name for an
 * explicit environment id, or else the single environment linked to the context's server and
 * server role, and null when there is none or more than one.
 */
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

#nullable enable

namespace Privobex.Otter.Extensions.VariableFunctions.Execution;

[ScriptAlias("EnvironmentName")]
[Description("Gets the name of the current environment in context, or attempts to determine a single environment in context based on server, role, and job.")]
[Tag("executions")]
public sealed class EnvironmentNameVariableFunction : ScalarVariableFunction
{
    protected override object? EvaluateScalar(IVariableFunctionContext context)
    {
        var otter = context as IOtterContext;
        if (otter == null)
            return null;

        if (otter.EnvironmentId != null)
            return Data.DB.Environments_GetEnvironment(otter.EnvironmentId, null)?.Environment_Name;

        return ExactlyOneOrDefault(Data.DB.Environments_GetEnvironmentsForContext(otter.ServerId, otter.ServerRoleId))?.Environment_Name;
    }

    private static T? ExactlyOneOrDefault<T>(IEnumerable<T> source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // Taking only two items is enough to tell one match from many; three matches still give a
        // two-item array, and so the default.
        var items = source.Take(2).ToArray();

        return items.Length == 1 ? items[0] : default;
    }
}
