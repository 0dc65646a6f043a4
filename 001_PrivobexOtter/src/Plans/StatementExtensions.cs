/*
 * Reads flags from an execution directive statement: the ExecutionPolicy value mapped to an enum,
 * whether an isolation flag is present, and the raw credentials value.
 */
using Privobex.ExecutionEngine;

namespace Privobex.Otter.Plans;

[Undisclosed]
public static class StatementExtensions
{
    extension(ExecutionDirectiveStatement statement)
    {
        public ExecutionPolicy? GetExecutionPolicy()
        {
            ArgumentNullException.ThrowIfNull(statement);

            var execPolicy = statement.Flags.GetValueOrDefault("ExecutionPolicy");

            // Matching ignores case. Any value other than onchange or always, such as "once",
            // gives null, the same result as a missing flag.
            if (execPolicy is null)
                return null;
            else if (string.Equals(execPolicy, "onchange", StringComparison.OrdinalIgnoreCase))
                return ExecutionPolicy.ExecuteOnChange;
            else if (string.Equals(execPolicy, "always", StringComparison.OrdinalIgnoreCase))
                return ExecutionPolicy.AlwaysExecute;
            else
                return null;
        }
        public bool Isolation()
        {
            ArgumentNullException.ThrowIfNull(statement);

            // Only the presence of the key counts; its value is ignored.
            return statement.Flags.ContainsKey("isolation");
        }
        public string? Credentials()
        {
            ArgumentNullException.ThrowIfNull(statement);

            return statement.Flags.GetValueOrDefault("credentials");
        }
    }
}
