#nullable enable
using System;
using System.IO;
using System.Text;

namespace Privobex.Extensibility.RaftRepositories;

/// <summary>
/// An item (script, plan, asset...) of a raft.
/// </summary>
public abstract class RaftItem2
{
    protected RaftItem2(RaftItemType itemType, string itemName)
    {
        this.ItemType = itemType;
        this.ItemName = itemName ?? throw new ArgumentNullException(nameof(itemName));
    }

    public RaftItemType ItemType { get; }
    public string ItemName { get; }
    public abstract DateTimeOffset LastWriteTime { get; }
    public abstract string? ModifiedByUser { get; }
    public virtual string? ItemVersion => null;
    public virtual long? ItemSize => null;

    public abstract Stream OpenRead();
    /// <summary>
    /// Defaults to UTF-8 without BOM, but a byte order mark found in the content overrides it.
    /// </summary>
    public virtual TextReader OpenTextReader() => new StreamReader(this.OpenRead(), new UTF8Encoding(false), true);
    /// <summary>
    /// Loads the whole item into memory; the source stream is disposed before returning.
    /// </summary>
    public virtual byte[] ReadAllBytes()
    {
        using var stream = this.OpenRead();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
    public virtual string ReadAllText()
    {
        using var reader = this.OpenTextReader();
        return reader.ReadToEnd();
    }

    public override string ToString() => this.ItemName;
}
