/*
 * Installs extensions from the configured update feed in the background and reports progress to
 * the admin pages. A page builds an instance from the requested names (a null version means
 * "latest"), stores it in Current, and starts UpdateAsync on a worker thread. The status page then
 * polls LatestMessage, Error and Done. UpdateAsync downloads each matching feed entry into the
 * extensions folder, restarts the service nodes and this process, then reloads extensions and sets
 * Done; a failure before the restart step sets Done early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Otter.Den;

namespace Privobex.Otter.WebApplication.Pages.Administration.Extensions;

internal sealed class ExtensionUpdater : ILogger
{
    /// <summary>
    /// Shared across requests: the install pages replace it on each Install click, and the status
    /// page reads it. Only the most recent run is visible.
    /// </summary>
    public static ExtensionUpdater Current;
    /// <summary>
    /// Maps extension name to the requested version; a null value means take whatever the second
    /// feed query in UpdateAsync returns for that name.
    /// </summary>
    private IDictionary<string, ExtensionVersion> extensionsToBeInstalled;

    private static string OtterDenUrl => OtterConfig.Extensions.UpdateFeedUrl;
    private static string ExtensionsPath => OtterConfig.Extensions.ExtensionsPath;

    private static void RestartService()
    {
        OtterServiceMessenger.RestartNodes();
        RestartMan.RestartProcess();
    }

    public ExtensionUpdater(IDictionary<string, ExtensionVersion> extensions)
    {
        this.extensionsToBeInstalled = extensions;
    }
    /// <summary>
    /// Each name maps to a null version. ToDictionary throws ArgumentException on a repeated name,
    /// so duplicates fail here before any download starts.
    /// </summary>
    public ExtensionUpdater(IEnumerable<string> extensionNames)
    {
        this.extensionsToBeInstalled = extensionNames.ToDictionary(e => e, e => (ExtensionVersion)null);
    }

    public event EventHandler<LogMessageEventArgs> MessageLogged;
    public string LatestMessage { get; private set; }
    public bool Done { get; private set; }
    public bool Error { get; private set; }

    /// <summary>
    /// Messages at Information or above become LatestMessage for the status page. Error or above
    /// also sets Error, which stays set for the rest of the run. Every message is raised on
    /// MessageLogged and also written to the global logger.
    /// </summary>
    public void Log(MessageLevel logLevel, string message)
    {
        if (logLevel >= MessageLevel.Information) this.LatestMessage = message;
        if (logLevel >= MessageLevel.Error) this.Error = true;

        var args = new LogMessageEventArgs(logLevel, message, "ExtensionUpdater");
        this.MessageLogged?.Invoke(this, args);
        Logger.Log(args);
    }

    public async Task UpdateAsync()
    {
        try
        {
            var client = new PrivobexDenClient(OtterDenUrl);

            this.LogDebug("Getting extension metadata from " + client.FeedUrl + "...");

            // Keeps only feed entries whose name was requested with an explicit version equal to
            // the entry's version. For example, with {A: 2.1, B: null}, only the A 2.1 entry
            // passes here. The Where is deferred, so the filter runs when the download loop
            // enumerates it.
            var extensions = (await client.GetExtensionsAsync(false, true).ConfigureAwait(false))
                .Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name)
                    && this.extensionsToBeInstalled[e.Name] != null
                    && e.Version == this.extensionsToBeInstalled[e.Name]);

            // The second feed query runs only if some name has no pinned version. Every entry it
            // returns for those names is appended; in the example above, all B entries.
            if (this.extensionsToBeInstalled.Any(e => e.Value == null))
            {
                extensions = extensions.Concat((await client.GetExtensionsAsync(false, false).ConfigureAwait(false))
                    .Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name) && this.extensionsToBeInstalled[e.Name] == null));
            }

            var targetDirectory = ExtensionUpdater.ExtensionsPath;

            this.LogDebug("Starting download to " + targetDirectory + "...");

            foreach (var ext in extensions)
            {
                this.LogInformation($"Downloading {ext.Name} {ext.Version}...");
                await client.DownloadFileAsync(ext, targetDirectory).ConfigureAwait(false);
                this.LogDebug(ext.Name + " downloaded.");
            }

            this.LogInformation("Reloading Service Extensions...");
            // Waits one second after the downloads before restarting.
            await Task.Delay(1000).ConfigureAwait(false);
            try
            {
                ExtensionUpdater.RestartService();
            }
            catch (Exception ex)
            {
                this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            this.LogError("Unhandled exception: " + ex);
            this.Done = true;
            return;
        }

        this.LogInformation("Reloading Extensions...");
        // Waits two seconds before ExtensionsManager.Reload; Done is set only after the reload
        // returns.
        await Task.Delay(2000).ConfigureAwait(false);
        ExtensionsManager.Reload();
        this.Done = true;
    }
}
