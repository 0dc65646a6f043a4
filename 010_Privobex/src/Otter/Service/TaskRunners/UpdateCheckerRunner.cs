/*
 * Runs every six hours. It reports infrastructure counts to Loupe when Loupe is enabled. If update
 * checks are on, it downloads release information, drops releases at or below the running version
 * and stores the rest in configuration as gzip-compressed, base64 XML. A version the user chose to
 * skip is logged and not stored. Fetch or parse failures inside the try are logged and end the
 * run, leaving the stored updates unchanged.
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
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Otter.Data.Tables;
using Privobex.UPack;
using static Privobex.Otter.Data.DB;

namespace Privobex.Otter.Service.TaskRunners
{
    [DisplayName("Update Checker")]
    [Description("Checks for updated versions of Otter and installed extensions.")]
    internal sealed class UpdateCheckerRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(6);
        protected override async Task RunAsync(CancellationToken cancellationToken, object args)
        {
            // Loupe metrics are gathered before the update setting is read, so they are sent even
            // when update checks are off.
            this.GatherLoupeData();
            if (!OtterConfig.Updates.PerformUpdateChecks)
            {
                this.LogDebug("Software update checks are disabled.");
                return;
            }
            // The check time is recorded before the request, so it advances even when the fetch
            // later fails.
            OtterConfig.Updates.LastUpdateCheck = DateTime.UtcNow;
            XDocument updateInfo;
            try
            {
                // Prefers the informational version attribute; when it is absent or can't be
                // parsed, falls back to the three-part assembly version, e.g. 5.2.1 from 5.2.1.0.
                UniversalPackageVersion currentVersion = UniversalPackageVersion.TryParse(typeof(OtterConfig).GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ?? UniversalPackageVersion.Parse(typeof(OtterConfig).Assembly.GetName().Version.ToString(3));
                this.LogInformation("Checking for updates from vendor.example...");
                updateInfo = await GetUpdatesXmlAsync();
                // Releases not newer than the running version are pruned. ToList takes a snapshot
                // first, because removing elements while the Descendants query is still being
                // enumerated would disturb it. With current 2.1.0, releases 2.0.0 and 2.1.0 are
                // removed and 2.2.0 is kept.
                foreach (XElement release in updateInfo.Descendants("release").Select(e => new { Element = e, Version = UniversalPackageVersion.TryParse((string)e.Attribute("releaseNumber"))}).Where(e => e.Version <= currentVersion).Select(e => e.Element).ToList())
                {
                    release.Remove();
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error checking for updates: " + ex.ToString());
                return;
            }
            // Read from the currentVersion attribute of the root otter element; this parse sits
            // outside the try, so a missing or malformed attribute propagates out of RunAsync
            // instead of being logged here.
            UniversalPackageVersion latestVersion = UniversalPackageVersion.Parse((string)updateInfo.Element("otter").Attribute("currentVersion"));
            this.LogInformation("Latest version is " + (object)latestVersion + ".");
            // When the skipped version equals the latest, the stored update list is left as it
            // was.
            if (UniversalPackageVersion.TryParse(OtterConfig.Updates.SkipVersion) == latestVersion)
            {
                this.LogDebug("User has previously skipped this version.");
                return;
            }
            using (MemoryStream xmlMemStream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream stays readable after the gzip stream is
                // disposed. Disposing the gzip stream flushes the final compressed block, which is
                // why ToArray comes after the inner using.
                using (GZipStream gzipStream = new GZipStream((Stream)xmlMemStream, CompressionLevel.Optimal, true))
                {
                    XmlWriterSettings settings = new XmlWriterSettings()
                    {
                        OmitXmlDeclaration = true,
                        Indent = false,
                        Encoding = (System.Text.Encoding)PrivobexLib.UTF8Encoding,
                        CloseOutput = false
                    };
                    using (XmlWriter xmlWriter = XmlWriter.Create((Stream)gzipStream, settings))
                        updateInfo.Save(xmlWriter);
                }
                this.LogDebug("Recording latest version information...");
                // Base64 turns the compressed bytes into text that can be assigned to the string
                // setting.
                OtterConfig.Updates.LatestUpdates = Convert.ToBase64String(xmlMemStream.ToArray());
            }
            this.LogDebug("Update check complete.");
        }

        private void GatherLoupeData()
        {
            if (!Diagnostics.Loupe.Enabled)
                return;
            using (Context context = new Context())
            {
                context.Timeout = new int?(1000);
                int count1 = context.Servers_GetServersSlim((YNIndicator?)null).Count<Servers_Slim>();
                int count2 = context.ServerRoles_GetServerRolesSlim().Count<ServerRoles_Slim>();
                int count3 = context.Environments_GetEnvironments().Count<Environments_Extended>();
                UpdateCheckerRunner.WriteSample(count1, "Servers", "Servers", "Servers", "Total number of servers");
                UpdateCheckerRunner.WriteSample(count2, "ServerRoles", "Roles", "Server roles", "Total number of server roles");
                UpdateCheckerRunner.WriteSample(count3, "Environments", "Environments", "Environments", "Total number of environments");
            }
            this.LogDebug("Sending Loupe session...");
            Gibraltar.Agent.Log.SendSessions((Gibraltar.Agent.SessionCriteria)64);
            this.LogDebug("Loupe session sent.");
        }

        private static void WriteSample(int value, string name, string unit, string caption, string description)
        {
            Gibraltar.Agent.Metrics.SampledMetricDefinition definition;
            // The metric definition is registered only on first use and then reused by its
            // Privobex/Infrastructure/name key.
            if (!Gibraltar.Agent.Metrics.SampledMetricDefinition.TryGetValue("Privobex", "Infrastructure", name, out definition))
                definition = Gibraltar.Agent.Metrics.SampledMetricDefinition.Register("Privobex", "Infrastructure", name, (Gibraltar.Agent.Metrics.SamplingType)0, unit, caption, description);
            // A metric instance is registered against the shared definition on each call, and the
            // count is written to it as a double sample.
            Gibraltar.Agent.Metrics.SampledMetric metric = Gibraltar.Agent.Metrics.SampledMetric.Register(definition, null);
            metric.WriteSample((double)value);
        }

        private static async Task<XDocument> GetUpdatesXmlAsync()
        {
            // The query carries the URL-escaped license key, the full four-part assembly version,
            // the beta preference as a YNIndicator value and a request for release notes.
            HttpWebRequest r = WebRequest.CreateHttp(OtterConfig.ServiceUrls.ProductUpdates + "?key=" + Uri.EscapeDataString(OtterConfig.Licensing.Key) + "&ver=" + Uri.EscapeDataString(typeof(OtterConfig).Assembly.GetName().Version.ToString()) + "&includeBeta=" + (object)(YNIndicator)OtterConfig.Updates.IncludeBeta + "&notes=yes");
            r.Method = "GET";
            r.ContentType = "text/xml";
            // The response is decompressed transparently when the server gzips it, so
            // XDocument.Load reads plain XML.
            r.AutomaticDecompression = DecompressionMethods.GZip;
            using (WebResponse response = await r.GetResponseAsync())
            {
                // The XML is loaded fully before the response is disposed.
                using (Stream stream = response.GetResponseStream())
                    return XDocument.Load(stream);
            }
        }
    }
}
