/*
 * Implements the run command in two layers. Without --unsupervised it hosts SupervisorService,
 * handing it the mode argument. With that flag, RunAsync updates or bootstraps the database, adds
 * log messengers, optionally starts an import, and hosts the background and web services chosen by
 * the mode. The worker stops when its supervisor process exits, when the control pipe delivers its
 * stop byte or closes, or when the restart token fires. The exit code is read from
 * Environment.ExitCode.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ConsoleMan;
using Privobex.Diagnostics;
using Privobex.Otter.Data;
using Privobex.Otter.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Privobex.Otter.Service;

public sealed partial class Program
{
    private sealed class RunCommand : IConsoleCommand
    {
        public static string Name => "run";
        public static string Description => "Runs the Otter service.";

        public static void Configure(ICommandBuilder builder)
        {
            builder
                .WithOption<ModeOption>()
                .WithOption<RunAsServiceFlag>()
                .WithOption<LinuxContainerFlag>()
                .WithOption<UrlsOption>()
                .WithOption<SupervisorPidOption>()
                .WithOption<ControlPipeOption>()
                .WithOption<DatabaseImportFileOption>()
                .WithOption<UnsupervisedOption>();
        }

        public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            // When --mode is absent, the mode falls back to the 'both' default declared by
            // ModeOption.
            var mode = context.GetEnumValue<ModeOption, WebServerMode>();

            if (context.HasFlag<UnsupervisedOption>())
            {
                await RunAsync(
                    mode,
                    urls: context.GetOptionOrDefault<UrlsOption>(),
                    supervisorPid: context.TryGetOption<SupervisorPidOption, int>(out var sp) ? sp : null,
                    controlPipe: context.GetOptionOrDefault<ControlPipeOption>(),
                    databaseImportFile: context.GetOptionOrDefault<DatabaseImportFileOption>(),
                    cancellationToken
                );
            }
            else
            {
                var supervisorHostBuilder = CreateHostBuilder();
                // no longer added by default in .NET 8 :(
                supervisorHostBuilder.Services.AddHttpClient();
                // The static ModeArgument is assigned before the host is built. The enum is
                // formatted by name, so ServiceOnly gives '--mode=ServiceOnly'.
                SupervisorService.ModeArgument = "--mode=" + mode;
                supervisorHostBuilder.Services.AddHostedService<SupervisorService>();

                await supervisorHostBuilder.Build().RunAsync(cancellationToken);
            }

            // Both branches report through Environment.ExitCode. RunAsync sets it to -1 for an
            // unsupported control pipe; otherwise it keeps whatever the hosted code set, which is
            // 0 by default.
            return Environment.ExitCode;
        }

        private static async Task RunAsync(WebServerMode mode, string? urls, int? supervisorPid, string? controlPipe, string? databaseImportFile, CancellationToken cancellationToken)
        {
            // Anonymous pipe handles are handled only on Windows, so elsewhere the worker exits
            // with -1 before touching the database.
            if (!OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
            {
                await Console.Error.WriteLineAsync("--controlPipe is only supported on Windows.");
                Environment.ExitCode = -1;
                return;
            }

            // The console messenger is added first so that schema update messages are visible.
            Logger.TryAddMessenger<ConsoleMessenger>();
            // A database import file (passed by the supervisor after an import request) puts the
            // process in import mode: the schema update and the service are skipped and the
            // import runs instead.
            var importMode = !string.IsNullOrEmpty(databaseImportFile);

            if (!importMode)
            {
                int schemaResult = 0;
                // Any exception from the schema step is treated the same as a failed update.
                try
                {
                    schemaResult = await UpdateDatabaseSchemaAsync();
                }
                catch
                {
                    schemaResult = -1;
                }

                if (schemaResult == 1000)
                {
                    // pgSQL was initialized
                    Console.WriteLine("Database was initialized. Restarting service process...");
                    // Returning here ends the worker without hosting any service.
                    return;
                }
                else if (schemaResult != 0)
                {
                    // After a failed update, startup continues once DatabaseMan.ChangeScriptError
                    // has been called.
                    DatabaseMan.ChangeScriptError();
                }
            }

            Logger.TryAddMessenger<SubscriptionMessenger>(); // after upgrading
            Logger.TryAddMessenger<DatabaseMessenger>();

            if (importMode)
            {
                // Import mode calls DatabaseMan.Unincluse first and then starts the import with
                // false, where the database import command passes true.
                DatabaseMan.Unincluse();
                DatabaseImporter.BeginImport(databaseImportFile!, false);
            }

            var hostBuilder = CreateHostBuilder();

            // no longer added by default in .NET 8 :(
            hostBuilder.Services.AddHttpClient();

            // The background service is skipped in import mode but the web service is not. So in
            // import mode, Both and WebOnly host only OtterWebService, and ServiceOnly hosts
            // nothing.
            if (!importMode && (mode == WebServerMode.Both || mode == WebServerMode.ServiceOnly))
                hostBuilder.Services.AddHostedService<OtterService>();

            if (mode == WebServerMode.Both || mode == WebServerMode.WebOnly)
                hostBuilder.Services.AddHostedService<OtterWebService>();

            if (!string.IsNullOrEmpty(urls))
            {
                Logger.Warning("--urls argument has been deprecated and is now ignored.");
            }

            var tasks = new List<Task>(2);

            if (supervisorPid is not null)
            {
                tasks.Add(WaitForSupervisorProcessAsync(supervisorPid.GetValueOrDefault(), cancellationToken));
            }
            if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
            {
                tasks.Add(WaitForControlPipeAsync(controlPipe, cancellationToken));
            }

            if (tasks.Count > 0)
            {
                using var cts = new CancellationTokenSource();
                // Whichever watcher finishes first cancels cts; the continuation's own task is
                // discarded.
                _ = Task.WhenAny(tasks).ContinueWith(_ => cts.Cancel());

                // The host stops when a watcher completes or when RestartMan.RestartToken is
                // cancelled. The caller's cancellationToken reaches the host through the watchers,
                // which end when it is cancelled.
                using var webCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, RestartMan.RestartToken);
                await hostBuilder.Build().RunAsync(webCts.Token);
            }
            else
            {
                await hostBuilder.Build().RunAsync(cancellationToken);
            }
        }

        [SupportedOSPlatform("windows")]
        internal static async Task WaitForControlPipeAsync(string pipeHandleAsString, CancellationToken cancellationToken = default)
        {
            try
            {
                using var pipeClient = new System.IO.Pipes.AnonymousPipeClientStream(System.IO.Pipes.PipeDirection.In, pipeHandleAsString);
                var buffer = new byte[1];
                while (await pipeClient.ReadAsync(buffer, cancellationToken) > 0)
                {
                    if (buffer[0] is 69)
                        break;
                }
            }
            catch
            {
                // pipe was likely closed
            }
        }
        /// <summary>
        /// Completes when the supervisor exits. If no process has that id, GetProcessById throws
        /// and the method returns at once, which stops the worker immediately.
        /// </summary>
        internal static async Task WaitForSupervisorProcessAsync(int pid, CancellationToken cancellationToken = default)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(pid);

                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch { }
        }

        /// <summary>
        /// Selected through --mode. The legacy words serviceonly, webonly and both are rewritten
        /// into that option at startup.
        /// </summary>
        private enum WebServerMode
        {
            Both,
            ServiceOnly,
            WebOnly
        }

        private sealed class ModeOption : IConsoleEnumOption<WebServerMode>
        {
            public static bool Required => false;
            public static string Name => "--mode";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
            public static string DefaultValue => "both";
        }
        /// <summary>
        /// Accepted so that the '-s' written by install and by the legacy argument rewrite parses.
        /// </summary>
        private sealed class RunAsServiceFlag : IConsoleFlagOption
        {
            public static string Name => "-s";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class LinuxContainerFlag : IConsoleFlagOption
        {
            public static string Name => "--linuxContainer";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        /// <summary>
        /// Still accepted, but RunAsync only logs a deprecation warning when it is given.
        /// </summary>
        private sealed class UrlsOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--urls";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class SupervisorPidOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--supervisorPid";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class ControlPipeOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--controlPipe";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class DatabaseImportFileOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--databaseImportFile";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }

        /// <summary>
        /// This flag switches ExecuteAsync between the supervisor path and the worker path.
        /// </summary>
        private sealed class UnsupervisedOption : IConsoleFlagOption
        {
            public static string Name => "--unsupervised";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
    }
}
