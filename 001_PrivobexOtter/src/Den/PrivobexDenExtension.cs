/*
 * Describes one extension package version. TryCreate decides whether a feed entry is usable: it
 * must target net10.0, name this product unless allProducts is set, and declare an SDK version no
 * newer than the SDK assembly loaded here.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.Extensibility;
using Privobex.UPack.Net;

namespace Privobex.Otter.Den;

public sealed record PrivobexDenExtension(string Name, ExtensionVersion Version, DateTimeOffset Published, Version SdkVersion, string? Title = null, string? Description = null, string? IconUrl = null)
{
    /// <summary>
    /// Holds the SDK assembly's version, read once. PublicationOnly lets concurrent first reads
    /// each compute it, with one result kept.
    /// </summary>
    private static readonly Lazy<Version> ProductSdkVersion = new(()=> typeof(SDK).Assembly.GetName().Version, LazyThreadSafetyMode.PublicationOnly);

    internal static bool TryCreate(RemoteUniversalPackageVersion p, [NotNullWhen(true)] out PrivobexDenExtension? value, bool allProducts = false)
    {
        value = null;

        if (!p.AllProperties.TryGetValue("_targetFrameworks", out var targetFrameworks) || targetFrameworks is not object[] tf || !tf.Contains("net10.0"))
            return false;

        // Unless allProducts is set, the package must list this product in _privobexProducts.
        if (!allProducts && (!p.AllProperties.TryGetValue("_privobexProducts", out var products) || products is not object[] productArray || !productArray.Contains(SDK.ProductName)))
            return false;

        if (!p.AllProperties.TryGetValue("_privobexSdkVersion", out var sdkVersionString) || !System.Version.TryParse(sdkVersionString?.ToString(), out var sdkVersion))
            return false;

        if (sdkVersion > ProductSdkVersion.Value)
            return false;

        value = new(p.Name, new(p.Version.Major, p.Version.Minor, p.Version.Patch, p.Version.Prerelease), p.PublishedDate, sdkVersion, p.Title, p.Description, p.Icon);
        return true;
    }
}
