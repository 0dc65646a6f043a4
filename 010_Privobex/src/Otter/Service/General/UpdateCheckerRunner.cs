/*
 * Every six hours, reports server, role and environment counts to Loupe when it is enabled, then,
 * if update checks are on, downloads the product updates XML. Releases at or below the running
 * version are removed from the document, and the rest is stored gzip-compressed and base64-encoded
 * in configuration as LatestUpdates. The Loupe step runs before the update setting is read, so
 * metrics are sent even when checks are disabled. A download or parse error is logged and leaves
 * LatestUpdates unchanged, and a version the user chose to skip also stops the new data from being
 * recorded.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Gibraltar.Agent;
using Gibraltar.Agent.Metrics;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.Otter.Service.General
{
    [DisplayName("Update Checker")]
    [Description("Checks for updated versions of Otter and installed extensions.")]
    internal sealed class UpdateCheckerRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => new TimeSpan(6, 0, 0);

        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            this.GatherLoupeData();

            if (!OtterConfig.Updates.PerformUpdateChecks)
            {
                this.LogDebug("Software update checks are disabled.");
                return;
            }

            // The check time is stamped before the request, so it changes even when the download
            // fails.
            OtterConfig.Updates.LastUpdateCheck = DateTime.UtcNow;

            XDocument updatesXml;

            try
            {
                var currentVersion = UniversalPackageVersion.TryParse(typeof(OtterConfig).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
                    ?? UniversalPackageVersion.Parse(typeof(OtterConfig).Assembly.GetName().Version.ToString(3));

                this.LogInformation("Checking for updates from privobex.com...");

                updatesXml = await GetUpdatesXmlAsync();

                // ToList materializes the matching elements before any Remove call, so the XML
                // tree is not changed while the query is still enumerating it.
                foreach (var release in updatesXml
                    .Descendants("release")
                    .Select(e => new { Element = e, Version = UniversalPackageVersion.TryParse((string)e.Attribute("releaseNumber")) })
                    .Where(a => a.Version <= currentVersion)
                    .Select(a => a.Element)
                    .ToList())
                {
                    release.Remove();
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error checking for updates: " + ex.ToString());
                return;
            }

            // The newest version is read from the currentVersion attribute on the root otter
            // element.
            var latest = UniversalPackageVersion.Parse((string)updatesXml.Element("otter").Attribute("currentVersion"));

            this.LogInformation("Latest version is " + latest + ".");

            // When the skipped version equals the latest one, the method returns before saving, so
            // LatestUpdates keeps its previous value.
            if (UniversalPackageVersion.TryParse(OtterConfig.Updates.SkipVersion) == latest)
            {
                this.LogDebug("User has previously skipped this version.");
                return;
            }

            using (var stream = new SlimMemoryStream())
            {
                // Both the gzip stream and the XML writer leave the underlying stream open, so it
                // can still be read after they are disposed. Disposing them first flushes the
                // complete compressed data before ToArray.
                using (var gzip = new GZipStream(stream, CompressionLevel.Optimal, true))
                using (var xmlWriter = XmlWriter.Create(gzip, new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = false, Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false }))
                {
                    updatesXml.Save(xmlWriter);
                }

                this.LogDebug("Recording latest version information...");
                // Base64 lets the compressed binary be kept as a plain configuration string.
                OtterConfig.Updates.LatestUpdates = Convert.ToBase64String(stream.ToArray());
            }

            this.LogDebug("Update check complete.");
        }

        /// <summary>
        /// Counts servers, roles and environments from the database, writes each as a Loupe sample,
        /// then sends every Loupe session; it does nothing when Loupe is disabled.
        /// </summary>
        private void GatherLoupeData()
        {
            if (Loupe.Enabled)
            {
                var infrastructureManagementDbContext = new Data.DB.Context
                {
                    Timeout = 1000
                };

                // The context is disposed as soon as the three counts are read, before the
                // sessions are sent.
                using (var db = infrastructureManagementDbContext)
                {
                    // get servers and roles
                    var totalServers = db.Servers_GetServersSlim(null).Count();
                    var totalRoles = db.ServerRoles_GetServerRolesSlim().Count();
                    var totalEnvironments = db.Environments_GetEnvironments().Count();

                    // write samples
                    WriteSample(totalServers, "Servers", "Servers", "Servers", "Total number of servers");
                    WriteSample(totalRoles, "ServerRoles", "Roles", "Server roles", "Total number of server roles");
                    WriteSample(totalEnvironments, "Environments", "Environments", "Environments", "Total number of environments");
                }

                this.LogDebug("Sending Loupe session...");
                Log.SendSessions(SessionCriteria.AllSessions);
                this.LogDebug("Loupe session sent.");
            }
        }
        /// <summary>
        /// Looks up the metric definition under the Privobex/Infrastructure category and group,
        /// registering it with incremental-count sampling on first use. It then registers a metric
        /// with a null instance name and writes the value to it.
        /// </summary>
        private static void WriteSample(int value, string name, string unit, string caption, string description)
        {
            SampledMetricDefinition metricDefinition;
            if (!SampledMetricDefinition.TryGetValue("Privobex", "Infrastructure", name, out metricDefinition))
            {
                metricDefinition = SampledMetricDefinition.Register(
                    categoryName: "Privobex",
                    groupName: "Infrastructure",
                    name: name,
                    samplingType: SamplingType.IncrementalCount,
                    unit: unit,
                    caption: caption,
                    description: description
                );
            }

            SampledMetric.Register(metricDefinition, null).WriteSample(value);
        }

        private static async Task<XDocument> GetUpdatesXmlAsync()
        {
            // The query sends the escaped license key, the full four-part assembly version, the
            // beta preference converted through YNIndicator, and a request for release notes.
            var request = WebRequest.CreateHttp(
                OtterConfig.ServiceUrls.ProductUpdates
                + "?key=" + Uri.EscapeDataString(OtterConfig.Licensing.Key)
                + "&ver=" + Uri.EscapeDataString(typeof(OtterConfig).Assembly.GetName().Version.ToString())
                + "&includeBeta=" + ((YNIndicator)OtterConfig.Updates.IncludeBeta).ToString()
                + "&notes=yes");

            request.Method = "GET";
            request.ContentType = "text/xml";
            request.AutomaticDecompression = DecompressionMethods.GZip;

            using (var response = await request.GetResponseAsync())
            using (var stream = response.GetResponseStream())
            {
                // The whole document is loaded before the response and its stream are disposed.
                return XDocument.Load(stream);
            }
        }
    }
}
