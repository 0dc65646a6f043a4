/*
 * Downloads a chosen set of extensions from the update feed into the extensions directory,
 * restarts the service, and then shuts down this web application. Progress is exposed through
 * LatestMessage, Error, Done and the MessageLogged event, all of which are fed by Log. Other pages
 * reach the run through the static Current slot: the install page sets it and the status page
 * reads it. A failure before the service restart ends the run early with Done set. A failed
 * restart is only logged as a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using Privobex.Diagnostics;
using Privobex.Otter;
using Privobex.Otter.WebApplication;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    internal sealed class ExtensionUpdater : ILogger
    {
        private static readonly OtterDenProduct OtterDenProduct = OtterDenProduct.Otter;
        private static string OtterDenUrl => OtterConfig.Extensions.UpdateFeedUrl;
        private static string ExtensionsPath => OtterConfig.Extensions.ExtensionsPath;

        private static void RestartService()
        {
            OtterService.Restart();
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public string LatestMessage { get; private set; }
        public bool Done { get; private set; }
        public bool Error { get; private set; }

        private string[] extensionNames;

        /// <summary>
        /// A single process-wide slot: the install page stores the run it starts here, and the
        /// status page reads it. Starting another install replaces the run being reported.
        /// </summary>
        public static ExtensionUpdater Current;

        public ExtensionUpdater(IEnumerable<string> extensionNames)
        {
            this.extensionNames = extensionNames.ToArray();
        }

        /// <summary>
        /// At Information and above, the message becomes LatestMessage, the status text. At Error
        /// and above, Error also latches true for the rest of the run. Every message, whatever its
        /// level, is still raised on MessageLogged and sent to Logger.
        /// </summary>
        public void Log(MessageLevel logLevel, string message)
        {
            if (logLevel >= MessageLevel.Information)
                this.LatestMessage = message;
            if (logLevel >= MessageLevel.Error)
                this.Error = true;

            var m = new LogMessageEventArgs(logLevel, message, nameof(ExtensionUpdater));
            MessageLogged?.Invoke(this, m);
            Logger.Log(m);
        }

        public async Task UpdateAsync()
        {
            try
            {
                var client = new OtterDenClient(OtterDenUrl, OtterDenProduct, typeof(ExtensionUpdater).Assembly.GetName().Version);
                this.LogDebug($"Getting extension metadata from {client.Url}...");
                // Keeps only feed entries whose name matches a requested name, ignoring case.
                // Requested names that are absent from the feed are skipped without any message.
                var available = (await client.GetExtensionsAsync().ConfigureAwait(false)).Where(e => this.extensionNames.Contains(e.Name, StringComparer.OrdinalIgnoreCase));

                var targetDirectory = ExtensionsPath;
                this.LogDebug($"Starting download to {targetDirectory}...");

                foreach (var extension in available)
                {
                    this.LogInformation($"Downloading {extension.Name}...");

                    await client.DownloadFileAsync(extension, targetDirectory).ConfigureAwait(false);
                    this.LogDebug($"{extension.Name} downloaded.");
                }

                this.LogInformation("Restarting service...");
                await Task.Delay(1_000).ConfigureAwait(false);

                // A restart failure is only a warning, so the run still goes on to restart the
                // website.
                try
                {
                    RestartService();
                }
                catch (Exception ex)
                {
                    this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any failure up to the service restart lands here. Done is set for the status
                // page, and the early return skips the website shutdown.
                this.LogError("Unhandled exception: " + ex);
                this.Done = true;
                return;
            }

            this.LogInformation("Restarting website...");
            await Task.Delay(2_000).ConfigureAwait(false);
            // Asks ASP.NET to shut this web application down gracefully.
            HostingEnvironment.InitiateShutdown();
        }
    }
}
