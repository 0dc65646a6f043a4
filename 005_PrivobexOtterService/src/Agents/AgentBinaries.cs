/*
 * Serves the hosted agent update packages from the "agents" folder under the application base
 * directory, with one subfolder per platform, and caches each platform's content digest after it
 * is first computed. Before the digest is cached, GetAgentUpdatePackage passes a null digest. The
 * digest properties build a package once to read its digest and store it in a volatile field, so
 * later reads skip building the package.
 */
using System.Security.Cryptography;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.Otter.Service.Agents;

internal static class AgentBinaries
{
    private static volatile string? privobexAgentWin64Hash;
    private static volatile string? privobexAgentLinux64Hash;

    public static string Win64Digest => privobexAgentWin64Hash ?? ComputeAgentPackageDigest(PrivobexAgentPlatform.Windows);
    public static string Linux64Digest => privobexAgentLinux64Hash ?? ComputeAgentPackageDigest(PrivobexAgentPlatform.Linux);

    public static AgentUpdatePackage GetAgentUpdatePackage(PrivobexAgentPlatform platform)
    {
        // Only Windows and Linux map to a package folder; any other platform value throws before
        // any file access.
        var (directoryName, digest) = platform switch
        {
            PrivobexAgentPlatform.Windows => ("win-x64", privobexAgentWin64Hash),
            PrivobexAgentPlatform.Linux => ("linux-x64", privobexAgentLinux64Hash),
            _ => throw new ArgumentOutOfRangeException(nameof(platform))
        };

        return AgentUpdatePackage.FromDeduplicatedDirectory(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agents", directoryName),
            AppContext.BaseDirectory,
            digest
        );
    }

    private static string ComputeAgentPackageDigest(PrivobexAgentPlatform platform)
    {
        // The package is disposed on return, so only its digest string is kept; concurrent first
        // calls may each compute it and write the same field.
        using var package = GetAgentUpdatePackage(platform);
        
        if (platform == PrivobexAgentPlatform.Windows)
            privobexAgentWin64Hash = package.ContentDigest;
        else if (platform == PrivobexAgentPlatform.Linux)
            privobexAgentLinux64Hash = package.ContentDigest;

        return package.ContentDigest;
    }
}
