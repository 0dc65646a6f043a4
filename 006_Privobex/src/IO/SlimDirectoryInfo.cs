#nullable enable
using System;
using System.IO;

namespace Privobex.IO;

/// <summary>
/// Directories carry no size; otherwise they are the same as file entries.
/// </summary>
public sealed class SlimDirectoryInfo : SlimFileSystemInfo
{
    public SlimDirectoryInfo(string fullName, DateTime lastWriteTimeUtc, FileAttributes attributes)
        : base(fullName, lastWriteTimeUtc, attributes)
    {
    }
}
