#nullable enable
using System;
using System.IO;

namespace Privobex.Extensibility;

/// <summary>
/// A file that a component serves (an icon, a script), with what an HTTP response needs to send it.
/// </summary>
public abstract class FileResource
{
    public abstract string ContentType { get; }
    public abstract long Size { get; }
    public virtual DateTimeOffset? Modified => null;
    public virtual string? ETag => this.Modified is DateTimeOffset m ? $"\"{m.UtcTicks:x}-{this.Size:x}\"" : null;

    public abstract Stream OpenRead();
}
