using System.Threading;
using Privobex.Agents;
using Privobex.Otter.Data;
using Privobex.Serialization;

namespace Privobex.Otter
{
    public static class RestartMan
    {
        /// <summary>
        /// Database import process exists with this code. The supervisor should import the specified database
        /// and then start Otter.
        /// </summary>
        public const int ImportDatabaseExitCode = 230681829;

        private const string ImportSignalId = "5DA1E8E4A0FD47A18284F314CB971E54";
        /// <summary>
        /// This is read once at startup. The presence of a --supervisorPid argument marks the
        /// process as supervised.
        /// </summary>
        public static bool IsSupervisorAvailable { get; } = Environment.GetCommandLineArgs().Any(a => a.StartsWith("--supervisorPid=", StringComparison.OrdinalIgnoreCase));
        public static bool SingleProcessMode
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                // A missing --mode argument is treated the same as --mode=both.
                return args.Contains("run") && (args.Contains("--mode=both", StringComparer.OrdinalIgnoreCase) || !args.Any(a => a.StartsWith("--mode=")));
            }
        }
        public static CancellationToken RestartToken => cancellationRequest.Token;
        public static int RequestedExitCode { get; private set; }

        private static readonly CancellationTokenSource cancellationRequest = new();
        /// <summary>
        /// The GUID makes the marker unlikely to match ordinary stderr output.
        /// </summary>
        private static readonly string RequestImportHeader = $"[RequestImport{ImportSignalId}]";
        private static readonly string RequestImportFooter = "[/RequestImport]";

        /// <summary>
        /// Restarts the entire Otter process.
        /// If not running a the host, simply requests a graceful exit.
        /// </summary>
        public static void RestartProcess()
        {
            if (IsSupervisorAvailable)
            {
                // it may take a while for the host to notice the process has exited,
                // for servers to report their meta-information, so delay for a while and then just exit
                // if Otter is still running (we don't want to be taken out by the supervisor 
                // if it still thinks Otter is up)
                cancellationRequest.Cancel();
                // The 5-second wait gives shutdown work that watches RestartToken time to finish
                // before the forced exit.
                Task.Delay(5000).ContinueWith(t =>
                {
                    // The exit code is read when the timer fires, so a code set after the call is
                    // still used.
                    Environment.Exit(RequestedExitCode);
                });
            }
            else
            {
                Environment.Exit(RequestedExitCode);
            }
        }
        /// <summary>
        /// Ends the process so the supervisor can import the specified database and restart Otter.
        /// </summary>
        public static void RestartProcessAndBeginImport(string fileName)
        {
            if (!IsSupervisorAvailable)
                throw new NotSupportedException();

            // host is responsible for importing database and starting Otter (after update)
            RequestedExitCode = ImportDatabaseExitCode;
            // The exit code is also set on Environment, so a normal exit reports the import code
            // even if the forced exit never runs.
            Environment.ExitCode = RequestedExitCode;

            // The supervisor reads stderr for this line, and TryExtractImportFileName parses it,
            // so both must keep the same format.
            System.Console.Error.WriteLine(RequestImportHeader + fileName + RequestImportFooter);
            RestartProcess();
        }
        public static bool TryExtractImportFileName(string s, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? fileName)
        {
            fileName = null;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            if (s.StartsWith(RequestImportHeader) && s.EndsWith(RequestImportFooter))
            {
                // Example: "[RequestImport…]a.bak[/RequestImport]" yields "a.bak". A header and
                // footer with nothing between them are rejected.
                fileName = s[RequestImportHeader.Length..^RequestImportFooter.Length];
                return fileName.Length > 0;
            }

            return false;
        }
    }
}
