#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.Extensions.RaftRepositories;

/// <summary>
/// A raft kept in a directory: each item type is a subdirectory named after the type, and each item a file in it.
/// </summary>
[DisplayName("Directory")]
[Description("A raft stored in a directory on the server.")]
[Serializable]
public sealed class DirectoryRaftRepository2 : RaftRepository2
{
    [Persistent]
    [DisplayName("Repository path")]
    public string? RepositoryPath { get; set; }
    [Persistent]
    [DisplayName("Read only")]
    public bool ReadOnly { get; set; }

    public override bool IsReadOnly => this.ReadOnly;

    public override RichDescription GetDescription() => new("Directory: ", new Hilite(this.RepositoryPath ?? string.Empty));

    /// <summary>
    /// Distinct keeps enum members that share a value from listing the same folder twice.
    /// </summary>
    public override IEnumerable<RaftItem2> GetRaftItems() => Enum.GetValues<RaftItemType>().Distinct().SelectMany(this.GetRaftItems);
    public override IEnumerable<RaftItem2> GetRaftItems(RaftItemType type)
    {
        var dir = this.GetTypePath(type);
        if (!Directory.Exists(dir))
            return [];

        // Items in nested folders are named by their relative path with forward slashes, such as
        // "a/b.txt", on any platform.
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => new FileRaftItem(type, Path.GetRelativePath(dir, f).Replace('\\', '/'), new FileInfo(f)))
            .ToList();
    }
    public override RaftItem2? GetRaftItem(RaftItemType type, string name, string? version)
    {
        // A directory holds only the current file, so any request for a specific version is
        // refused.
        if (version != null)
            throw new NotSupportedException("Directory rafts do not keep versions.");

        var file = new FileInfo(this.GetItemPath(type, name));
        return file.Exists ? new FileRaftItem(type, name, file) : null;
    }
    public override void WriteRaftItem(RaftItemType type, string name, byte[]? content, DateTimeOffset? timestamp = null, string? userName = null)
    {
        this.EnsureWritable();
        var path = this.GetItemPath(type, name);
        // Creates the type folder and any subfolders the name implies.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Null content writes an empty file.
        File.WriteAllBytes(path, content ?? []);
        // Without a timestamp, the file keeps the time of this write.
        if (timestamp != null)
            File.SetLastWriteTimeUtc(path, timestamp.Value.UtcDateTime);
    }
    public override void DeleteRaftItem(RaftItemType type, string name)
    {
        this.EnsureWritable();
        var path = this.GetItemPath(type, name);
        // Deleting a missing item is not an error.
        if (File.Exists(path))
            File.Delete(path);
    }

    private void EnsureWritable()
    {
        if (this.ReadOnly)
            throw new InvalidOperationException($"Raft {this.RaftName} is read-only.");
    }
    private string GetTypePath(RaftItemType type)
    {
        if (string.IsNullOrWhiteSpace(this.RepositoryPath))
            throw new InvalidOperationException("The repository path of the raft is not set.");

        // The type folder takes the enum member's name.
        return Path.Combine(this.RepositoryPath, type.ToString());
    }
    private string GetItemPath(RaftItemType type, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var root = Path.GetFullPath(this.GetTypePath(type));
        var path = Path.GetFullPath(Path.Combine(root, name));
        // Rejects names that resolve outside the type folder, such as "../x", or to the folder
        // itself. The added separator stops a sibling such as "ScriptsOld" from passing as
        // "Scripts".
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new ArgumentException($"Invalid raft item name: {name}", nameof(name));

        return path;
    }

    private sealed class FileRaftItem(RaftItemType type, string name, FileInfo file) : RaftItem2(type, name)
    {
        public override DateTimeOffset LastWriteTime => file.LastWriteTimeUtc;
        /// <summary>
        /// No user is reported, since a plain file does not record who wrote it.
        /// </summary>
        public override string? ModifiedByUser => null;
        public override long? ItemSize => file.Length;
        public override Stream OpenRead() => file.OpenRead();
    }
}
