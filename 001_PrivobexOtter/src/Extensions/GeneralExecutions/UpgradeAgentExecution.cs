/*
 * ExecuteAsync first downloads and verifies the package into a fresh temporary directory. It then
 * starts one UpgradeAgentAsync per server ID, awaits them all and deletes the directory afterwards
 * whatever the outcome. DownloadAgentAsync reports failure by logging and returning null, which
 * stops the run before any server is touched. Each server upgrade sends the extracted files over a
 * MetaAgentClient, then polls with new connections until the agent answers or five attempts fail,
 * and records the reported version.
 */
using System.IO.Compression;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Otter.Execution;
using Privobex.Otter.Extensibility.Agents;
using Privobex.Otter.GeneralExecutions;
using Privobex.Serialization;

namespace Privobex.Otter.Extensions.GeneralExecutions;

/// <summary>
/// Downloads an agent package, checks that its executable and library carry the same public key as
/// the loaded agent library, sends it to every listed server at once and waits for each agent to
/// reconnect.
/// </summary>
public sealed class UpgradeAgentExecution : GeneralExecution
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, the largest package ValidateDownload accepts.
    /// </summary>
    private const long MaxDownloadSize = 2 * 1024 * 1024;

    [Persistent]
    public int[] ServerIds { get; set; }
    [Persistent]
    public string SourceUrl { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        // A null or empty list ends the run with a warning before anything is downloaded.
        if (this.ServerIds == null || this.ServerIds.Length < 1)
        {
            context.Log.LogWarning("No servers are specified to upgrade.");
            return;
        }

        var agentDownloadPath = await this.DownloadAgentAsync(context);
        if (string.IsNullOrEmpty(agentDownloadPath))
            return;

        try
        {
            var upgradeTasks = new List<Task>();
            foreach (int id in this.ServerIds)
            {
                upgradeTasks.Add(this.UpgradeAgentAsync(context, id, agentDownloadPath));
            }

            // Upgrades run concurrently against the same extracted files. The directory is removed
            // only after every task has finished, and a failure in one task surfaces from WhenAll
            // after the rest complete.
            await Task.WhenAll(upgradeTasks);
        }
        finally
        {
            // Cleanup errors are swallowed so they do not replace an exception from the upgrades.
            try
            {
                context.Log.LogDebug("Cleaning up temporary files in " + agentDownloadPath + "...");
                Directory.Delete(agentDownloadPath, recursive: true);
            }
            catch
            { 
            }
        }
    }

    private async Task UpgradeAgentAsync(IGeneralExecutionContext context, int serverId, string downloadedAgentPath)
    {
        var server = await DB.Servers_GetServerSlimAsync(serverId);
        if (server == null)
        {
            context.Log.LogError($"Invalid server (ID={serverId})");
            return;
        }
        // Only TcpAgent configurations are upgraded; any other agent type is logged as an error
        // and skipped.
        if (Persistence.DeserializeFromPersistedObjectXml<OtterAgent>(server.Agent_Configuration) is not Extensions.Agents.Tcp.TcpAgent tcpAgent)
        {
            context.Log.LogError("Server \"" + server.Server_Name + "\" does not use the PrivobexAgent.");
            return;
        }

        using var agentLogger = context.Log.CreateChildScope("Upgrade " + server.Server_Name);

        var endpoint = tcpAgent.GetEndpoint();
        agentLogger.LogDebug("Agent endpoint is " + endpoint);

        using (var agent = new Privobex.Agents.MetaAgentClient(endpoint))
        {
            agentLogger.LogInformation("Connecting to agent...");
            try
            {
                await agent.ConnectAsync();
            }
            catch (Exception ex)
            {
                agentLogger.LogError("Unable to connect to agent: " + ex.Message);
                return;
            }

            agentLogger.LogInformation("Connection established; sending updated agent...");

            // Every file in the temporary directory is sent, which after a successful download
            // means the two extracted files.
            await agent.UpdateAgentAsync(default(AgentType), Directory.GetFiles(downloadedAgentPath), Enumerable.Empty<string>(), Enumerable.Empty<string>());
        }

        agentLogger.LogInformation("Agent update sent; waiting for upgrade to complete...");
        // Polling waits five seconds before each attempt and gives up after the fifth failure, so
        // a silent agent is declared unresponsive after about 25 seconds plus connection time.
        // Cancellation ends the loop by throwing from Task.Delay, which sits outside the try.
        int tries = 0;
        while (true)
        {
            tries++;
            await Task.Delay(5000, context.CancellationToken);
            using (Privobex.Agents.MetaAgentClient agent = new Privobex.Agents.MetaAgentClient(endpoint))
            {
                try
                {
                    agentLogger.LogDebug("Trying to establish connection to agent...");
                    await agent.ConnectAsync();
                    agentLogger.LogDebug("Agent connection established.");
                    // A successful reconnect records the version the agent reports, or null when
                    // it reports none.
                    await DB.Servers_UpdateServerStatusAsync(serverId, null, agent.MetaServerVersion?.ToString(), null);
                    break;
                }
                catch
                {
                    if (tries >= 5)
                    {
                        context.Log.LogError("Agent is not responding.");
                        return;
                    }

                    context.Log.LogDebug("Agent still unreachable. Trying again in 5 seconds...");
                }
            }
        }

        agentLogger.LogInformation("Agent upgrade complete.");
    }

    private async Task<string?> DownloadAgentAsync(IGeneralExecutionContext context)
    {
        using var downloadLogger = context.Log.CreateChildScope("Download Agent Update");
        try
        {
            downloadLogger.LogInformation("Downloading updated agent from " + this.SourceUrl + "...");
            var httpClient = SDK.CreateHttpClient();
            // The temporary stream is created with the size cap. ValidateDownload runs in the copy
            // callback and throws once the received byte count passes 2,097,152.
            using var tempStream = TemporaryStream.Create(MaxDownloadSize);
            using (var responseStream = await httpClient.GetStreamAsync(this.SourceUrl))
            {
                downloadLogger.LogDebug("Connection established; transferring data...");
                await responseStream.CopyToAsync(tempStream, 81920, context.CancellationToken, bytesReceived =>
                {
                    ValidateDownload(bytesReceived);
                });

                // Rewound so the zip reader starts at the beginning of the downloaded data.
                tempStream.Position = 0L;
            }

            downloadLogger.LogInformation("Download complete; extracting files...");
            using var zip = new ZipArchive(tempStream, ZipArchiveMode.Read);
            // A new GUID in "n" form gives each run its own directory under the system temp
            // folder.
            var tempPath = Path.Combine(Path.GetTempPath(), "PrivobexAgent", Guid.NewGuid().ToString("n"));
            try
            {
                downloadLogger.LogDebug("Creating temporary directory: " + tempPath);
                Directory.CreateDirectory(tempPath);
                ExtractFile("PrivobexAgentService.exe");
                ExtractFile("Privobex.Agents.dll");

                downloadLogger.LogInformation("Verifying agent public key...");
                // The reference key is taken from the assembly that defines AgentEndpoint, as
                // loaded in this process.
                var dllAssembly = typeof(AgentEndpoint).Assembly;
                // Reads only the assembly metadata of the downloaded executable and library. Each
                // public key must match the key of the loaded agent library byte for byte. A
                // missing key is rejected.
                var exeAssembly = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(tempPath, "PrivobexAgentService.exe")).GetPublicKey();
                if (exeAssembly == null || !dllAssembly.GetName().GetPublicKey().SequenceEqual(exeAssembly))
                    throw new ExecutionFailureException("The agent executable in the downloaded file has an invalid public key.");
                var libraryKey = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(tempPath, "Privobex.Agents.dll")).GetPublicKey();
                if (libraryKey == null || !dllAssembly.GetName().GetPublicKey().SequenceEqual(libraryKey))
                    throw new ExecutionFailureException("The agent library in the downloaded file has an invalid public key.");

                downloadLogger.LogInformation("Download and verification complete.");
                return tempPath;
            }
            catch
            {
                // Any failure after the directory is created tries to delete it before rethrowing,
                // so a failed download does not hand back a partial directory.
                try
                {
                    Directory.Delete(tempPath, recursive: true);
                }
                catch
                {
                }

                throw;
            }

            // Looks the entry up by exact name and extracts it under its own name. A missing entry
            // fails the download with an ExecutionFailureException.
            void ExtractFile(string name)
            {
                downloadLogger.LogDebug("Extracting " + name + "...");
                var entry = zip.GetEntry(name);
                if (entry == null)
                {
                    throw new ExecutionFailureException("The specified URL does not refer to a valid agent download (missing " + name + ").");
                }

                entry.ExtractToFile(Path.Combine(tempPath, entry.Name));
            }
        }
        catch (ExecutionFailureException ex)
        {
            // Expected failures log only their message and return null, which ExecuteAsync treats
            // as a stop.
            downloadLogger.LogError(ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation propagates to the caller. Every other error is logged in full and
            // turned into a null result.
            if (ex is OperationCanceledException)
                throw;

            downloadLogger.LogError(ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Example: 2,097,152 bytes passes and 2,097,153 throws.
    /// </summary>
    internal static void ValidateDownload(long bytesReceived)
    {
        if (bytesReceived > MaxDownloadSize)
        {
            throw new ExecutionFailureException("The specified URL does not refer to a valid agent download (maximum length exceeded).");
        }
    }
}
