/*
 * Stops the service if it reports that it can be stopped, waits until it has stopped, and then
 * deletes its registration. The command exits with 0 whether or not the service was installed.
 */
using System.Runtime.Versioning;
using System.ServiceProcess;
using ConsoleMan;
using Privobex.WindowsServices;

namespace Privobex.Otter.Service;

public sealed partial class Program
{
    [SupportedOSPlatform("windows")]
    private sealed class UninstallCommand : IConsoleCommand
    {
        public static string Name => "uninstall";
        public static string Description => "Uninstalls the Otter Windows service.";

        public static void Configure(ICommandBuilder builder)
        {
        }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            // Errors while stopping, such as the service not existing, are ignored so that removal
            // still goes ahead.
            try
            {
                using var controller = new ServiceController(OtterService.Name);

                if (controller.CanStop)
                {
                    Console.WriteLine("Stopping service " + OtterService.Name + "...");
                    controller.Stop();
                    // The wait has no timeout, so the command blocks until the service reaches
                    // Stopped.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch { }

            using var service = WindowsService.GetService(OtterService.Name);
            if (service != null)
            {
                Console.WriteLine("Uninstalling service " + OtterService.Name + "...");
                service.Delete();
                Console.WriteLine("Service removed.");
            }
            else
            {
                Console.WriteLine("Service " + OtterService.Name + " is not installed.");
            }

            return Task.FromResult(0);
        }
    }
}
