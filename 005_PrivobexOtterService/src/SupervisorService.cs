using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Privobex.Diagnostics;
using Privobex.Otter.Data.Embedded;
using Microsoft.Extensions.Hosting;

namespace Privobex.Otter.Service;

internal sealed partial class SupervisorService : BackgroundService
{
    private enum ServiceState
    {
        OK,
        Error,
        Exit
    }

    private static string? importDatabaseFile;
    private static bool importDatabaseRequested;
    private static Task? monitorPostgresTask;
    internal static string? ModeArgument;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var stopCount = 0;
        
        while (!stoppingToken.IsCancellationRequested)
        {
            // Called on every restart so the monitor is started again if it ever completed; it
            // only starts when no monitor task is running.
            EnsurePostgresMonitoring(stoppingToken);

            var state = await RunOtterAsync(stoppingToken);
            if (state == ServiceState.Exit)
                break;

            // if the service was just restarted, reset the stop count; otherwise, add a small delay to avoid overwhelming the machine
            // we'll restart 5 times quickly with a couple seconds delay, then wait 15s, and then continue at 30s
            if (state is ServiceState.OK)
                stopCount = 0;
            else if (++stopCount > 1)
            {
                // The first failure restarts with no delay; failures 2 to 5 wait 5s each, 6 to 10
                // wait 15s, and from the 11th on the wait is 30s.
                var delay = stopCount switch
                {
                    <= 5 => 5000,
                    <= 10 => 15000,
                    _ => 30000
                };

                await Task.Delay(delay, stoppingToken);
            }
        }

        // Runs only after the loop ends, so PostgreSQL is stopped after the child has exited or
        // been killed.
        try
        {
            // perform graceful DB shutdown
            if (EmbeddedDatabaseMan.IsConfigured && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() is EmbeddedDatabaseStatus.OK)
                await EmbeddedDatabaseMan.StopDatabaseAsync();
        }
        catch (Exception ex)
        {
            Logger.Error($"Unable to shut down PostgreSQL: {ex}");
        }
    }

    private static async Task<ServiceState> RunOtterAsync(CancellationToken stoppingToken)
    {
        var startTime = DateTime.UtcNow;
        bool stoppedByService;
        if (OperatingSystem.IsWindows())
            stoppedByService = await RunOtterWindowsAsync(stoppingToken);
        else if (OperatingSystem.IsLinux())
            stoppedByService = await RunOtterLinuxAsync(stoppingToken);
        else
            throw new PlatformNotSupportedException();

        // Cancellation during the run ends the supervisor loop instead of restarting the child.
        if (stoppedByService)
            return ServiceState.Exit;

        var duration = DateTime.UtcNow - startTime;
        // A run shorter than 30 seconds counts as a failure and feeds the backoff; a longer run
        // resets it, so a crash after a long uptime restarts immediately.
        var isShortProcess = duration < new TimeSpan(0, 0, 30);
        return isShortProcess ? ServiceState.Error : ServiceState.OK;
    }

    /// <summary>
    /// Runs Otter and returns true if the stoppingToken was requested (triggering a shutdown of the service BEFORE waiting on the Otter process).
    /// </summary>
    /// <remarks>
    /// The approach used on Windows is to invoke the Otter executable and then write "E" to the pipe stream. The Otter process is then expected to handle a graceful shutdown when it receives this character.
    /// The Otter process must also pass an inheritable client handle when starting.
    /// 
    /// This approach is necessary because with systemd on Linux, the child process always inherits signals sent to the service process, which prevents Otter from being in control of its own shutdown procedures.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private static async Task<bool> RunOtterWindowsAsync(CancellationToken stoppingToken)
    {
        using var pipeServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        using var process = GetOtterProcess();
        process.StartInfo.ArgumentList.Add("--controlPipe=" + pipeServer.GetClientHandleAsString());

        process.Start();
        // Releases this process's copy of the client handle once the child holds its own; the pipe
        // can then notice when the child side closes.
        pipeServer.DisposeLocalCopyOfClientHandle();

        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            // Only one fixed exit code marks a database import request; the file name itself
            // arrives earlier on stderr through HandleErrorLine, and GetOtterProcess consumes both
            // on the next start.
            SupervisorService.importDatabaseRequested = process.ExitCode == RestartMan.ImportDatabaseExitCode;
        }
        catch (OperationCanceledException)
        {
            SupervisorService.importDatabaseRequested = false;

            // Writing the single byte "E" asks the child to shut itself down; the flush makes sure
            // it is sent before the timed wait starts.
            pipeServer.WriteByte((byte)'E');
            pipeServer.Flush();

            // the process might exit OK, but since the service is being stopped while it's running, don't restart
            // after we check the error status, we can kill it
            try
            {
                // Gives the child 5 seconds to exit gracefully; on timeout or any other failure it
                // is killed.
                using var timeout = new CancellationTokenSource(5000);
                await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
            }
            catch
            {
                // anything can throw at this point; don't care
                process.Kill();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs Otter and returns true if the stoppingToken was requested (triggering a shutdown of the service BEFORE waiting on the Otter process).
    /// </summary>
    /// <remarks>
    /// The approach used on Linux is to invoke Otter directly and use "kill -15" when the service shuts down. This takes advantage of the fact that all Linux services are started as child processes.
    /// </remarks>
    [SupportedOSPlatform("linux")]
    private static async Task<bool> RunOtterLinuxAsync(CancellationToken stoppingToken)
    {
        using var process = GetOtterProcess();
        process.Start();
        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            SupervisorService.importDatabaseRequested = process.ExitCode == RestartMan.ImportDatabaseExitCode;
        }
        catch (OperationCanceledException)
        {
            SupervisorService.importDatabaseRequested = false;
            // Sends signal 15 through libc; a non-zero result means the signal could not be
            // delivered, so the process is killed at once rather than waited on.
            var result = Kill(process.Id, 15);
            if (result is not 0)
            {
                process.Kill();
                return true;
            }

            // the process might exit OK, but since the service is being stopped while it's running, don't restart
            // after we check the error status, we can kill it
            try
            {
                using var timeout = new CancellationTokenSource(5000);
                await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
            }
            catch
            {
                // anything can throw at this point; don't care
                process.Kill();
            }

            return true;
        }

        return false;
    }

    private static Process GetOtterProcess()
    {
        var psi = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath,
            RedirectStandardError = true,
            // stdout will only never have output since it is redirected to the service's stdout, but there is no tee mechanism; if stdout is needed, use the log file instead
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        psi.ArgumentList.Add("run");
        psi.ArgumentList.Add("--unsupervised");
        // The child receives this process's id through its arguments.
        psi.ArgumentList.Add($"--supervisorPid={Environment.ProcessId}");
        if (ModeArgument != null)
            psi.ArgumentList.Add(ModeArgument);
        // Both the flag and a non-blank file name are required; after being passed once they are
        // cleared so the import is never repeated on later restarts.
        if (SupervisorService.importDatabaseRequested && !string.IsNullOrWhiteSpace(SupervisorService.importDatabaseFile))
        {
            psi.ArgumentList.Add($"--databaseImportFile={SupervisorService.importDatabaseFile}");
            SupervisorService.importDatabaseFile = null;
            SupervisorService.importDatabaseRequested = false;
        }

        return new Process { StartInfo = psi };
    }

    private static void EnsurePostgresMonitoring(CancellationToken stoppingToken)
    {
        if (SharedConfig.PostgresEnabled && EmbeddedDatabaseMan.IsConfigured && (monitorPostgresTask == null || monitorPostgresTask.IsCompleted))
        {
            monitorPostgresTask = Task.Run(() => MonitorPostgresAsync(stoppingToken), stoppingToken);
        }
    }

    private static async Task MonitorPostgresAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A failed start is retried after 5 seconds; after a successful start or while
                    // the database is running, the next check comes 30 seconds later.
                    if (!stoppingToken.IsCancellationRequested && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.OK)
                    {
                        var result = await EmbeddedDatabaseMan.StartDatabaseAsync();
                        if (result.ExitCode != 0)
                        {
                            Logger.Error("Unable to start PostgreSQL: " + string.Join(Environment.NewLine, result.Lines.Select(l => l.Text)));
                            await Task.Delay(5000, stoppingToken);
                        }
                        else
                        {
                            await Task.Delay(30000, stoppingToken);
                        }
                    }
                    else
                    {
                        await Task.Delay(30000, stoppingToken);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Error($"Unhandled exception monitoring PostgreSQL: {ex}");
                    await Task.Delay(30000, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void HandleErrorLine(string s)
    {
        // Lines that carry an import file name are held back from stderr and stored for the next
        // start; all other lines are forwarded.
        if (RestartMan.TryExtractImportFileName(s, out var f))
        {
            // store the file name to pass to the process on next start
            SupervisorService.importDatabaseFile = f;
        }
        else
        {
            Console.Error.WriteLine(s);
        }
    }

    [SupportedOSPlatform("linux")]
    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static partial int Kill(int pid, int sig);
}
