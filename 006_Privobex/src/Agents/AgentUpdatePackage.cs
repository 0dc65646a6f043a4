#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.Agents;

/// <summary>
/// The files of an agent build, sent to an agent to update it. A build directory lists, in a <c>.dedup</c> file (one
/// relative path a line), the files it shares with the application's own directory; those are taken from there.
/// </summary>
public sealed class AgentUpdatePackage : IDisposable
{
    public const string DeduplicationFileName = ".dedup";

    private AgentUpdatePackage(IReadOnlyList<KeyValuePair<string, string>> files, string contentDigest)
    {
        this.Files = files;
        this.ContentDigest = contentDigest;
    }

    /// <summary>
    /// Relative path (with '/') and full local path of each file.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Files { get; }
    /// <summary>
    /// A hash of the relative paths and contents of all files, as hexadecimal text.
    /// </summary>
    public string ContentDigest { get; }

    /// <param name="contentDigest">The digest when it is already known; otherwise it is computed.</param>
    public static AgentUpdatePackage FromDeduplicatedDirectory(string directory, string baseDirectory, string? contentDigest)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException($"The agent build directory {directory} was not found.");

        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
            if (relative != DeduplicationFileName)
                files[relative] = file;
        }

        var dedup = Path.Combine(directory, DeduplicationFileName);
        if (File.Exists(dedup))
        {
            foreach (var line in File.ReadLines(dedup).Select(l => l.Trim()).Where(l => l.Length > 0))
                files[line.Replace('\\', '/')] = Path.Combine(baseDirectory, line);
        }

        var list = files.ToList();
        return new AgentUpdatePackage(list, contentDigest ?? ComputeDigest(list));
    }

    public void Dispose()
    {
    }

    /// <param name="files">Relative path (with '/') and full local path of each file, in ordinal order of the paths.</param>
    internal static string ComputeDigest(IEnumerable<KeyValuePair<string, string>> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var f in files)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(f.Key + "\n"));
            using var stream = File.OpenRead(f.Value);
            hash.AppendData(SHA256.HashData(stream));
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
