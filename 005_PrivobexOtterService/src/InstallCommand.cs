/*
 * Registers the program as a Windows service, first removing any service of the same name. The
 * service command line points at the executable beside this assembly and invokes the run command
 * with a positional mode word and '-s'. At startup, the legacy argument rewriting in Program turns
 * that word into '--mode=...'. The account defaults to the network service account, and the
 * password is optional.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using ConsoleMan;
using Privobex.WindowsServices;

namespace Privobex.Otter.Service;

public sealed partial class Program
{
    [SupportedOSPlatform("windows")]
    private sealed class InstallCommand : IConsoleCommand
    {
        public static string Name => "install";
        public static string Description => "Installs the Otter service as a Windows service.";
        public static void Configure(ICommandBuilder builder)
        {
            builder
                .WithOption<WebFlag>()
                .WithOption<UserOption>()
                .WithOption<PasswordOption>();
        }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Install(context.HasFlag<WebFlag>(), context.GetOption<UserOption>(), context.GetOptionOrDefault<PasswordOption>());
            return Task.FromResult(0);
        }
        private static void Install(bool web, string user, string? password)
        {
            // An existing service is deleted rather than updated, so reinstalling picks up a new
            // command line or account.
            using (var existing = WindowsService.GetService(OtterService.Name))
            {
                if (existing != null)
                {
                    Console.WriteLine("Service " + OtterService.Name + " already exists; attempting to uninstall...");
                    existing.Delete();
                    Console.WriteLine("Service removed.");
                }
            }

            // Without --web the installed service runs only the background service; with it, the
            // service and the web server both run.
            var mode = web ? "both" : "serviceonly";

            // For example, an assembly at C:\App\Svc.dll gives "C:\App\Svc.exe" run serviceonly
            // -s; the surrounding quotes keep paths containing spaces intact.
            var serviceCommandLine = $"\"{typeof(Program).Assembly.Location.Replace(".dll", ".exe")}\" run {mode} -s";

            Console.WriteLine("Attempting to create service " + OtterService.Name + "...");

            using (var service = WindowsService.CreateService(OtterService.Name, OtterService.FriendlyName, serviceCommandLine, user, password))
            {
                // The description is applied after creation through the returned handle, which is
                // disposed at the end of this block.
                service.Description = OtterService.Description;
                Console.WriteLine("Service installed.");
            }
        }

        private sealed class WebFlag : IConsoleFlagOption
        {
            public static string Name => "--web";
            public static string Description => string.Empty;

            public static bool Undisclosed => true;
        }

        private sealed class UserOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--user";
            public static string Description => "The user name of the service account.";

            public static string DefaultValue => "NT AUTHORITY\\NETWORK SERVICE";
        }

        private sealed class PasswordOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--password";
            public static string Description => "The password of the service account.";
        }
    }
}
