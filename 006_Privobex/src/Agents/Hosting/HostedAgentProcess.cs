#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Endpoints;

namespace Privobex.Agents.Hosting;

/// <summary>
/// The agent program: serves the agent protocol on this machine. Modes (arguments):
/// <c>--port=N</c> listens for the server (push, the default, on port 46336), with <c>--key=HEX</c> the AES key that
/// encrypts its connections (as the server's agent endpoint has it);
/// <c>--server=host:port --id=KEY</c> connects to the server's agent listener over TLS (pull; KEY: the base64 secret key
/// of the server's pull agent);
/// <c>--stdio</c> serves the process that started it through standard input and output (hosted).
/// <c>--instance=ID</c> limits the agent to clients of that server instance.
/// </summary>
public static class HostedAgentProcess
{
    /// <summary>
    /// Used for the push listener, for a pull server given without a valid port, and as the hosted
    /// client's nominal endpoint.
    /// </summary>
    public const int DefaultPort = 46336;
    /// <summary>
    /// The exit code after an update was received; the agent's service manager starts it again, which installs the update.
    /// </summary>
    public const int RestartExitCode = 75;

    public static string ExtensionsPath => Path.Combine(AppContext.BaseDirectory, "Extensions");
    public static string ExtensionCachePath => Path.Combine(Path.GetTempPath(), "PrivobexAgent", "ExtensionCache");
    /// <summary>
    /// Same directory as ExtensionCachePath, not a separate temp folder.
    /// </summary>
    public static string ExtensionsTempPath => ExtensionCachePath;

    public static int Run(string[] args) => Run(args, null);
    /// <param name="initialize">Runs once the agent's files are in place, before any request is served.</param>
    public static int Run(string[] args, Action? initialize)
    {
        ArgumentNullException.ThrowIfNull(args);

        // Matched case-insensitively and the last occurrence wins. The value is everything after
        // "--name=": for "port", 4 + 3 = 7, so "--port=8080"[7..] gives "8080".
        string? option(string name) => args.Where(a => a.StartsWith("--" + name + "=", StringComparison.OrdinalIgnoreCase)).Select(a => a[(name.Length + 3)..]).LastOrDefault();
        bool flag(string name) => args.Any(a => string.Equals(a, "--" + name, StringComparison.OrdinalIgnoreCase));

        try
        {
            // Runs before anything else, so the handler and extensions load the newly staged
            // files. Its failures end in exit code 1.
            ApplyStagedUpdate(AppContext.BaseDirectory);

            using var stop = new CancellationTokenSource();
            bool restart = false;
            Console.CancelKeyPress += (s, e) =>
            {
                // Keeps the process alive so the serve loop can stop and Run can return its own
                // exit code.
                e.Cancel = true;
                stop.Cancel();
            };

            var instanceFile = Path.Combine(AppContext.BaseDirectory, "agent.instance");
            var settings = new AgentHostSettings
            {
                BasePath = AppContext.BaseDirectory,
                ExtensionsPath = ExtensionsPath,
                TempPath = option("temp") ?? Path.Combine(Path.GetTempPath(), "PrivobexAgent"),
                InstanceId = option("instance") ?? (File.Exists(instanceFile) ? File.ReadAllText(instanceFile).Trim() : null),
                RestartRequested = () =>
                {
                    restart = true;
                    // Stops one second later rather than at once. Run then returns
                    // RestartExitCode.
                    stop.CancelAfter(TimeSpan.FromSeconds(1));
                }
            };

            // Called before the handler exists, so no request is served while it runs.
            initialize?.Invoke();

            var handler = new AgentRequestHandler(settings);
            // --stdio wins over --server, which wins over listening. In pull mode the id defaults
            // to the machine name.
            if (flag("stdio"))
                RunStandardIOAsync(handler, stop.Token).GetAwaiter().GetResult();
            else if (option("server") is string server)
                RunPullAsync(handler, server, option("id") ?? Environment.MachineName, stop.Token).GetAwaiter().GetResult();
            else
            {
                // A missing or non-numeric port falls back to 46336.
                var port = int.TryParse(option("port"), out var p) ? p : DefaultPort;
                var key = option("key") is string k ? AgentEndpoint.ParseEncryptionKey(k) : null;
                // "localhost" only names the endpoint. The listener binds to every address.
                RunListenerAsync(handler, new AgentEndpoint("localhost", port, key), stop.Token).GetAwaiter().GetResult();
            }

            return restart ? RestartExitCode : 0;
        }
        catch (Exception ex)
        {
            // Any failure, including a bad key or a staging error, prints only the message and
            // exits with 1.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static async Task RunListenerAsync(AgentRequestHandler handler, AgentEndpoint endpoint, CancellationToken cancellationToken)
    {
        var listener = new TcpListener(IPAddress.Any, endpoint.Port);
        listener.Start();
        Console.WriteLine($"Listening on port {endpoint.Port}{(endpoint.EncryptionKey != null ? " (AES)" : string.Empty)}...");
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation throws here, which is caught below and ends the loop.
                var tcp = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                // Each connection is served on its own task and not awaited, so accepting goes on.
                // Failures are logged per connection.
                _ = Task.Run(async () =>
                {
                    // Read before the secure stream is set up so the failure message can name the
                    // peer.
                    var remote = tcp.Client.RemoteEndPoint;
                    try
                    {
                        var stream = await endpoint.Security.GetSecureStreamAsync(endpoint, tcp.GetStream()).ConfigureAwait(false);
                        await ServeAsync(new StreamFrameTransport(stream), handler).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Connection from {remote} failed: {ex.Message}");
                    }
                    finally
                    {
                        tcp.Dispose();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on cancellation and on error. Connections already accepted keep running.
            listener.Stop();
        }
    }

    private static async Task RunPullAsync(AgentRequestHandler handler, string server, string uniqueId, CancellationToken cancellationToken)
    {
        // "host:8080" splits into "host" and "8080". A missing or non-numeric port gives 46336.
        var parts = server.Split(':', 2);
        var endpoint = new AgentEndpoint(parts[0], parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : DefaultPort, null);
        // Pull connections always use TLS, and the endpoint carries no AES key.
        var security = new SslAgentEndpointSecurity();

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(endpoint.HostName, endpoint.Port, cancellationToken).ConfigureAwait(false);
                var transport = new StreamFrameTransport(await security.GetSecureStreamAsync(endpoint, tcp.GetStream()).ConfigureAwait(false));

                // Handshake: one hello frame carrying the id, then one reply. Only Accepted lets
                // the agent serve.
                await transport.SendAsync(Encoding.UTF8.GetBytes(PrivobexPullAgentServer.HelloPrefix + uniqueId)).ConfigureAwait(false);
                var reply = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                var text = reply == null ? "NO:The server closed the connection." : Encoding.UTF8.GetString(reply);
                if (text != PrivobexPullAgentServer.Accepted)
                    throw new AgentConnectionException("The server refused this agent: " + text[Math.Min(3, text.Length)..], AgentConnectionError.AccessDenied);

                Console.WriteLine($"Connected to {endpoint} as {uniqueId}.");
                // WaitAsync lets cancellation end the wait even while serving continues.
                await ServeAsync(transport, handler).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the reconnect loop. Any other error is logged and retried.
                return;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Connection to {endpoint} failed: {ex.Message}");
            }

            // Waits 10 seconds between attempts. ContinueWith absorbs the cancellation, so the
            // loop condition ends the loop instead of an exception.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }

    private static Task RunStandardIOAsync(AgentRequestHandler handler, CancellationToken cancellationToken)
    {
        // Each frame is written and flushed at once so the parent process sees it.
        var output = Console.Out;
        var transport = new LineFrameTransport(async line =>
        {
            await output.WriteLineAsync(line).ConfigureAwait(false);
            await output.FlushAsync().ConfigureAwait(false);
        });

        // ReadLine blocks. The final null (end of input) is passed on too and closes the
        // transport. The token only keeps the task from starting.
        _ = Task.Run(() =>
        {
            string? line;
            do
            {
                line = Console.In.ReadLine();
                transport.LineReceived(line);
            }
            while (line != null);
        }, cancellationToken);

        // Absorbs both cancellation and protocol errors, so hosted mode never reaches the
        // exit-code-1 path from here.
        return ServeAsync(transport, handler).WaitAsync(cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    private static async Task ServeAsync(IAgentFrameTransport transport, AgentRequestHandler handler)
    {
        using var connection = new AgentProtocolConnection(transport, handler.HandleAsync);
        connection.Start();
        // A connection that closed with an error rethrows it so the caller logs it.
        if (await connection.Closed.ConfigureAwait(false) is Exception error)
            throw error;
    }

    /// <summary>
    /// Moves the files an update staged in <c>.update</c> over the agent's own.
    /// </summary>
    private static void ApplyStagedUpdate(string basePath)
    {
        var staging = Path.Combine(basePath, ".update");
        if (!Directory.Exists(staging))
            return;

        foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(basePath, Path.GetRelativePath(staging, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                // Gives the staged file the mode of the file it replaces, e.g. keeping the
                // executable bit.
                if (!OperatingSystem.IsWindows() && File.Exists(target))
                    File.SetUnixFileMode(file, File.GetUnixFileMode(target));
                File.Move(file, target, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Could not update {target}: {ex.Message}");
            }
        }

        Directory.Delete(staging, true);
    }
}
