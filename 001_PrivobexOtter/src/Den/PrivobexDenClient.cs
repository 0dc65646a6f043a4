/*
 * Reads extension packages from a universal package feed, turning each listed version into a
 * PrivobexDenExtension through its TryCreate filter, and downloads a chosen one as a .upack file.
 * The feed client is built once per instance with HTTP clients from SDK.CreateHttpClient. Both
 * operations look packages up in the fixed group inedox.
 */
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.Otter.Den;

public sealed class PrivobexDenClient
{
    private readonly UniversalFeedClient client;

    public PrivobexDenClient(string feedUrl)
    {
        this.client = new(new UniversalFeedEndpoint(feedUrl), new DefaultApiTransport()
        {
            HttpClientFactory = r => SDK.CreateHttpClient()
        });
    }

    public string FeedUrl => this.client.Endpoint.Uri.ToString();

    /// <summary>
    /// Versions that TryCreate rejects are skipped. With allVersions, every accepted version is
    /// returned in feed order. Otherwise only the highest version per name is kept, and on equal
    /// versions the first one seen stays.
    /// </summary>
    public async Task<IReadOnlyList<PrivobexDenExtension>> GetExtensionsAsync(bool allProducts = false, bool allVersions = false, CancellationToken cancellationToken = default)
    {
        var extensions = new List<PrivobexDenExtension>();
        var extensionsByName = new Dictionary<string, PrivobexDenExtension>();

        await foreach (var ext in this.client.EnumeratePackageVersionsAsync("inedox", cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (PrivobexDenExtension.TryCreate(ext, out var value, allProducts))
            {
                if (allVersions)
                {
                    extensions.Add(value);
                }
                else if (!extensionsByName.TryGetValue(value.Name, out var current) || current.Version < value.Version)
                {
                    extensionsByName[value.Name] = value;
                }
            }
        }

        if (allVersions)
            return extensions;

        return extensionsByName.Values.ToList();
    }
    public async Task DownloadFileAsync(PrivobexDenExtension extension, string targetDirectory, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(extension);
        if (string.IsNullOrEmpty(targetDirectory))
            throw new ArgumentNullException(nameof(targetDirectory));

        if (!Privobex.IO.PathEx.IsPathRooted(targetDirectory))
            throw new ArgumentException("Target directory is not rooted.");

        var packageBytes = await this.client.GetPackageStreamAsync(
            new ("inedox", extension.Name),
            new(extension.Version.Major, extension.Version.Minor, extension.Version.Patch, extension.Version.Prerelease),
            cancellationToken
        ).ConfigureAwait(false);

        try
        {
            // The null check sits inside try so the finally block covers both outcomes. A missing
            // package throws before any directory or file is created.
            if (packageBytes == null)
                throw new InvalidOperationException("Package was not found in the remote feed.");

            Privobex.IO.DirectoryEx.Create(targetDirectory);

            var fileName = Privobex.IO.PathEx.Combine(targetDirectory, extension.Name + ".upack");
            // FileMode.Create overwrites an existing file, and the name omits the version, so
            // downloading another version of one extension replaces the earlier file.
            using (var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await packageBytes.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
            }

            // Stamps the file with the package's publish time instead of the download time.
            Privobex.IO.FileEx.SetLastWriteTime(fileName, extension.Published.UtcDateTime);
        }
        finally
        {
            packageBytes?.Dispose();
        }
    }
}
