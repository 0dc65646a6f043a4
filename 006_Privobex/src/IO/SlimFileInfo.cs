#nullable enable
using System;
using System.IO;

namespace Privobex.IO;

public sealed class SlimFileInfo : SlimFileSystemInfo
{
    public SlimFileInfo(string fullName, DateTime lastWriteTimeUtc, long size, FileAttributes attributes)
        : base(fullName, lastWriteTimeUtc, attributes)
    {
        this.Size = size;
    }

    /// <summary>
    /// Length in bytes when the info was captured; it is not refreshed.
    /// </summary>
    public long Size { get; }
}
