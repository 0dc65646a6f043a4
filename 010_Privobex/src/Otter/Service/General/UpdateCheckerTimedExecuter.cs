/*
 * Periodically fetches release information from the integration service, keeps only releases newer
 * than the running assembly, and stores the result in configuration as base64 text of
 * gzip-compressed XML. ExecuteAsync returns early when checks are disabled, records the check time
 * before contacting the server, and stops after logging any fetch or filtering error.
 * GetUpdatesXmlAsync builds the query URL from licensing, version and beta settings and loads the
 * response with DTDs ignored. TryParseVersion turns blank or unparseable strings into null, which
 * the release filter and the skipped-version test treat as no version.
 */
namespace Privobex.Otter.Service.General
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using Privobex.Data;
    using Privobex.Diagnostics;
    using Privobex.IO;
    using Privobex.TimedExecuter;

    /// <summary>
    /// Implements a timed executer that checks for software updates from privobex.com.
    /// </summary>
    internal sealed class UpdateCheckerTimedExecuter : Privobex.TimedExecuter.TimedExecuterBase
    {
        public override bool AllowTrigger => true;
        public override string LogCategory => "Update Check";
        /// <summary>
        /// Six hours expressed in seconds, 21600.
        /// </summary>
        protected override int Throttle => (int)TimeSpan.FromHours(6).TotalSeconds;

        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object args)
        {
            if (!OtterConfig.Updates.PerformUpdateChecks)
            {
                this.LogDebug("Software update checks are disabled.");
                return;
            }

            // Set before the request, so a failed check still counts as a check.
            OtterConfig.Updates.LastUpdateCheck = DateTime.UtcNow;

            var currentVersion = typeof(OtterConfig).Assembly.GetName().Version;

            XDocument xdoc;
            try
            {
                this.LogInformation("Checking for updates from privobex.com...");

                xdoc = await GetUpdatesXmlAsync();

                // Releases at or below the running version are removed so that only newer releases
                // are stored. A releaseNumber that is missing or unparseable gives null, and null
                // versions are excluded from the comparison, so such releases are kept.
                foreach (var release in xdoc.Descendants("release").Select(e => new { e, v = TryParseVersion((string)e.Attribute("releaseNumber")) }).Where(r => r.v != null && r.v <= currentVersion).Select(r => r.e).ToList())
                {
                    release.Remove();
                }
            }
            catch (Exception ex)
            {
                this.LogError("Error checking for updates: " + ex.ToString());
                return;
            }

            // Parsed outside the try block, so its errors are not caught by the handler above.
            var latestVersion = Version.Parse((string)xdoc.Element("otter").Attribute("currentVersion"));
            this.LogInformation("Latest version is " + latestVersion + ".");

            // A blank SkipVersion gives null, which never equals a parsed version. Version
            // equality compares every component, so a skipped "2.1" does not match a latest
            // "2.1.0".
            if (TryParseVersion(OtterConfig.Updates.SkipVersion) == latestVersion)
            {
                this.LogDebug("User has previously skipped this version.");
                return;
            }

            using (var ms = new SlimMemoryStream())
            {
                // The gzip stream leaves ms open and is disposed before ms.ToArray, so the
                // compressed output is fully flushed when it is read.
                using (var gzs = new GZipStream(ms, CompressionLevel.Optimal, true))
                using (var writer = XmlWriter.Create(gzs, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, Encoding = PrivobexLib.UTF8Encoding, CloseOutput = false }))
                {
                    xdoc.Save(writer);
                }

                this.LogDebug("Recording latest version information...");
                OtterConfig.Updates.LatestUpdates = Convert.ToBase64String(ms.ToArray());
            }

            this.LogDebug("Update check complete.");
        }

        private static async Task<XDocument> GetUpdatesXmlAsync()
        {
            string url = OtterConfig.IntegrationUrl.TrimEnd('/')
                + "/update?key=" + Uri.EscapeDataString(OtterConfig.Licensing.Key)
                + "&ver=" + Uri.EscapeDataString(typeof(OtterConfig).Assembly.GetName().Version.ToString())
                + "&includeBeta=" + ((YNIndicator)OtterConfig.Updates.IncludeBeta).ToString()
                + "&notes=yes";
            if (!url.StartsWith("http://privobex.test/", StringComparison.OrdinalIgnoreCase))
                url = System.Text.RegularExpressions.Regex.Replace(url, "^http:", "https:", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            var req = WebRequest.CreateHttp(url);
            req.Method = "GET";
            req.ContentType = "text/xml";
            // Lets the response body arrive gzip-compressed and be inflated before XML parsing.
            req.AutomaticDecompression = DecompressionMethods.GZip;

            using (var resp = await req.GetResponseAsync())
            using (var s = resp.GetResponseStream())
            using (var reader = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                return XDocument.Load(reader);
            }
        }
        private static Version TryParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            Version v;
            // On failure TryParse sets v to null, so invalid text returns null rather than
            // throwing.
            Version.TryParse(s, out v);
            return v;
        }
    }
}
