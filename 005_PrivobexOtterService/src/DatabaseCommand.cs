/*
 * Groups the database maintenance subcommands under one parent. Dump and restore hand a file to
 * the embedded database manager, while import and export go through the data importer and
 * exporter. Each subcommand reads its own required --file option and returns the process exit
 * code, where -1 marks a failure this code detected itself. Import and export resolve the path to
 * an absolute one first. Dump and export create the target file and keep the stream open only
 * while the awaited call runs.
 */
using ConsoleMan;
using Privobex.Otter.Data;
using Privobex.Otter.Data.Embedded;

namespace Privobex.Otter.Service;

public sealed partial class Program
{
    private sealed class DatabaseCommand : IConsoleCommandContainer
    {
        public static string Name => "database";
        public static string Description => "Commands for performing database maintenance operations";
        public static void Configure(ICommandBuilder builder)
        {
            // Registration makes each nested command reachable under this parent, as 'database
            // dump', 'database restore' and so on.
            builder
                .WithCommand<DumpCommand>()
                .WithCommand<RestoreCommand>()
                .WithCommand<ImportCommand>()
                .WithCommand<ExportCommand>();
        }

        private sealed class DumpCommand : IConsoleCommand
        {
            public static string Name => "dump";
            public static string Description => "Writes a database backup to a file";

            public static void Configure(ICommandBuilder builder)
            {
                builder.WithOption<FileOption>();
            }

            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var file = context.GetOption<FileOption>();
                Console.WriteLine("Writing database backup to " + file + "...");
                // File.Create overwrites an existing file, unlike export, which refuses one. The
                // using declaration closes the stream only after the awaited backup finishes.
                using var outputStream = File.Create(file);
                // The backup result is passed through unchanged as the exit code, and progress
                // messages from the manager go to standard output.
                return await EmbeddedDatabaseMan.BackupDatabaseAsync(outputStream, Console.WriteLine);
            }
            /// <summary>
            /// Each command declares its own FileOption type, so the shared '--file' name can carry
            /// a description specific to that command.
            /// </summary>
            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database backup";
            }
        }
        private sealed class RestoreCommand : IConsoleCommand
        {
            public static string Name => "restore";
            public static string Description => "Restores a database backup";

            public static void Configure(ICommandBuilder builder)
            {
                builder.WithOption<FileOption>();
            }

            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var file = context.GetOption<FileOption>();
                Console.WriteLine("Restoring database from backup file " + file + "...");
                // The path is passed to the manager as given, without being resolved or checked
                // here. Informational messages go to standard output and error messages to
                // standard error.
                return await EmbeddedDatabaseMan.RestoreDatabaseAsync(file, Console.WriteLine, msg => Console.Error.WriteLine(msg));
            }
            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database backup";
            }
        }
        private sealed class ImportCommand : IConsoleCommand
        {
            public static string Name => "import";
            public static string Description => "Import from a database export file";

            public static void Configure(ICommandBuilder builder)
            {
                builder.WithOption<FileOption>();
            }

            public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                // Resolving to a full path fixes a relative argument against the current directory
                // before both the existence check and the import see it.
                var full = Path.GetFullPath(context.GetOption<FileOption>());
                if (!File.Exists(full))
                {
                    CM.WriteError<FileOption>("File not found");
                    return Task.FromResult(-1);
                }
                try
                {
                    // The handler is set before BeginImport so the import's log messages reach the
                    // console. The run command's import mode calls BeginImport with false, where
                    // this command passes true.
                    DatabaseImporter.LogMessageHandler = Console.WriteLine;
                    DatabaseImporter.BeginImport(full, true);
                }
                catch (Exception ex)
                {
                    CM.WriteError($"Error importing database: {ex}");
                    return Task.FromResult(-1);
                }
                return Task.FromResult(0);
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database import";
            }
        }
        private sealed class ExportCommand : IConsoleCommand
        {
            public static string Name => "export";
            public static string Description => "Export database to file";

            public static void Configure(ICommandBuilder builder)
            {
                builder.WithOption<FileOption>();
            }

            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var full = Path.GetFullPath(context.GetOption<FileOption>());
                // Export never overwrites: an existing target is reported against the --file
                // option, and the command exits with -1 before anything is created.
                if (File.Exists(full))
                {
                    CM.WriteError<FileOption>("File already exists");
                    return -1;
                }
                CM.WriteLine("Exporting database to ", new TextSpan(full, ConsoleColor.White), "...");
                using var stream = File.Create(full);
                // Export is the only subcommand here that forwards the cancellation token to the
                // work it starts.
                await DatabaseExporter.ExportDatabaseAsync(stream, cancellationToken);
                CM.WriteLine("Export complete.");

                return 0;
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database export";
            }
        }
    }
}
