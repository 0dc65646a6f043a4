/*
 * Lists and downloads extension packages from an HTTP feed for one product and version. The
 * constructor normalizes the base URL once, and both requests build their paths from it, send the
 * product name and version as the user agent, and use the default credentials. GetExtensionsAsync
 * turns the JSON array into the newest compatible release of each extension name.
 * DownloadFileAsync streams one release's zip into a file named after the extension. It resolves
 * that file inside the target directory and then stamps it with the publish time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    internal sealed class OtterDenClient
    {
        public OtterDenClient(string url, OtterDenProduct product, Version productVersion)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentNullException("url");
            if (productVersion == null)
                throw new ArgumentNullException("productVersion");

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "http://" + url;
            url = url.TrimEnd('/');

            this.Url = url;
            this.Product = product;
            this.ProductVersion = productVersion;
        }

        public string Url { get; }
        public OtterDenProduct Product { get; }
        public Version ProductVersion { get; }

        public async Task<ReadOnlyCollection<OtterDenExtension>> GetExtensionsAsync()
        {
            // The feed is filtered by product name through the group query parameter.
            var webRequest = WebRequest.CreateHttp(this.Url + "/versions?group=" + this.Product.ToString());
            webRequest.AutomaticDecompression = DecompressionMethods.GZip;
            webRequest.UserAgent = this.Product.ToString() + "/" + this.ProductVersion.ToString();
            webRequest.UseDefaultCredentials = true;
            using (var response = await webRequest.GetResponseAsync().ConfigureAwait(false))
            using (var responseStream = response.GetResponseStream())
            using (var reader = new JsonTextReader(new System.IO.StreamReader(responseStream, PrivobexLib.UTF8Encoding)))
            {
                var parsedResponse = JArray.Load(reader);
                // Entries that fail to parse are dropped, as are releases whose minimum product
                // version is above this client's version; the rest are sorted newest version
                // first.
                var compatible = from o in parsedResponse.OfType<JObject>()
                                 let e = OtterDenExtension.TryParse(o)
                                 where e != null && this.ProductVersion >= e.MinimumProductVersion
                                 orderby e.Version descending
                                 select e;
                // Grouping by name ignores case and keeps source order inside each group, so
                // Take(1) picks the highest version: "Foo" 1.0 and "foo" 2.0 yield only the 2.0
                // entry. The result is then sorted by name.
                return Array.AsReadOnly(
                    (from g in compatible.GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                     from e in g.Take(1)
                     orderby e.Name
                     select e).ToArray()
                );
            }
        }
        public async Task DownloadFileAsync(OtterDenExtension extension, string targetDirectory)
        {
            if (extension == null)
                throw new ArgumentNullException(nameof(extension));
            if (string.IsNullOrEmpty(targetDirectory))
                throw new ArgumentNullException(nameof(targetDirectory));
            if (!System.IO.Path.IsPathRooted(targetDirectory))
                throw new ArgumentException("Target directory is not rooted.");

            // Name and version are escaped so characters like spaces or slashes stay inside their
            // own path segment.
            var webRequest = WebRequest.CreateHttp($"{this.Url}/download/{this.Product}/{Uri.EscapeDataString(extension.Name)}/{Uri.EscapeDataString(extension.Version.ToString())}?contentOnly=zip");
            webRequest.UserAgent = this.Product.ToString() + "/" + this.ProductVersion.ToString();
            // Turning off read buffering lets the response body stream straight into the file
            // instead of being held in memory first.
            webRequest.AllowReadStreamBuffering = false;
            webRequest.UseDefaultCredentials = true;
            using (var response = await webRequest.GetResponseAsync().ConfigureAwait(false))
            using (var responseStream = response.GetResponseStream())
            {
                // The path is resolved before the directory is created, so an invalid name throws
                // without touching the disk.
                var fileName = GetPathInDirectory(targetDirectory, extension.Name + this.GetProductExtension());
                System.IO.Directory.CreateDirectory(targetDirectory);
                using (var fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.Asynchronous | System.IO.FileOptions.SequentialScan))
                {
                    await responseStream.CopyToAsync(fileStream).ConfigureAwait(false);
                }
                // The timestamp is set after the file stream is disposed; writing to the file
                // would update its last-write time again.
                System.IO.File.SetLastWriteTimeUtc(fileName, extension.Published.UtcDateTime);
            }
        }

        private static string GetPathInDirectory(string directory, string fileName)
        {
            var basePath = System.IO.Path.GetFullPath(directory);
            // A trailing separator is added so the prefix check below treats "C:\ext" as a
            // directory and does not accept "C:\extra\x".
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) && !basePath.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                basePath += System.IO.Path.DirectorySeparatorChar;

            var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, fileName));
            // The result must lie under the base path and be longer than it, which rejects names
            // containing ".." that climb out, and names that resolve to the directory itself.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) || fullPath.Length <= basePath.Length)
                throw new InvalidOperationException("Extension file name is not valid: " + fileName);

            return fullPath;
        }

        /// <summary>
        /// Picks the file suffix per product; any product other than the two listed gets ".otterx".
        /// </summary>
        private string GetProductExtension()
        {
            switch (this.Product)
            {
                case OtterDenProduct.BuildMaster:
                    return ".bmx";
                case OtterDenProduct.ProGet:
                    return ".progetx";
                default:
                    return ".otterx";
            }
        }
    }
}
