/*
 * Runs the shared schema update and returns its code unchanged: 0 when the schema is current or
 * was updated, 1000 after creating an embedded database, -1 on a detected failure, and otherwise
 * the update tool's result.
 */
using ConsoleMan;

namespace Privobex.Otter.Service;

public sealed partial class Program
{
    private sealed class UpgradeDbCommand : IConsoleCommand
    {
        public static string Name => "upgradedb";
        public static string Description => "Upgrades the database schema version to this version of Otter.";

        public static void Configure(ICommandBuilder builder) { }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            return UpdateDatabaseSchemaAsync();
        }
    }
}
