#nullable enable
using System;
using System.IO;

namespace Privobex.IO;

/// <summary>
/// What is known about a file or directory, local or on a remote server.
/// </summary>
public abstract class SlimFileSystemInfo
{
    private protected SlimFileSystemInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
    {
        this.FullName = fullName ?? throw new ArgumentNullException(nameof(fullName));
        this.LastWriteTimeUtc = lastWriteTimeUtc;
        this.Attributes = attributes;
    }

    public string FullName { get; }
    public string Name => PathEx.GetFileName(this.FullName.TrimEnd('/', '\\')) ?? this.FullName;
    public DateTime LastWriteTimeUtc { get; }
    public FileAttributes Attributes { get; }
}
