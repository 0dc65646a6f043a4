/*
 * Wraps one stored version of a raft item and serves its content from a byte array held in memory.
 * It can be built from an extended item row or from a single version row. Both constructors copy
 * the same five values: timestamp, user, version number, content and item id. After construction,
 * every read works on the held array and never touches the database.
 */
using Privobex.Extensibility.RaftRepositories;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Extensions.RaftRepositories;

public sealed class DatabaseRaftItem2 : RaftItem2
{
    private readonly byte[] content;
    private readonly int versionNumber;

    public DatabaseRaftItem2(RaftItems_Extended item)
        : base((RaftItemType)item.RaftItemType_Code, item.RaftItem_Name)
    {
        this.LastWriteTime = item.ModifiedOn_Date;
        this.ModifiedByUser = item.ModifiedBy_User_Name;
        this.versionNumber = item.RaftItemVersion_Number;
        this.content = item.Content_Bytes;
        this.RaftItemId = item.RaftItem_Id;
    }
    public DatabaseRaftItem2(RaftItemType type, string name, RaftItemVersions version)
        : base(type, name)
    {
        this.LastWriteTime = version.ModifiedOn_Date;
        this.ModifiedByUser = version.ModifiedBy_User_Name;
        this.versionNumber = version.RaftItemVersion_Number;
        this.content = version.Content_Bytes;
        this.RaftItemId = version.RaftItem_Id;
    }

    public override DateTimeOffset LastWriteTime { get; }
    public override string ModifiedByUser { get; }
    public override long? ItemSize => this.content.Length;
    /// <summary>
    /// The version is exposed as its decimal text, so version number 3 becomes "3".
    /// </summary>
    public override string? ItemVersion => this.versionNumber.ToString();
    public int RaftItemId { get; }

    public override Stream OpenRead()
    {
        // Passing false makes the stream read-only, so callers can read the held array through it
        // but cannot write to it.
        return new MemoryStream(this.content, false);
    }
    public override TextReader OpenTextReader()
    {
        return new StreamReader(this.OpenRead(), PrivobexLib.UTF8Encoding);
    }
    public override byte[] ReadAllBytes()
    {
        // This hands out the held array itself, the same one OpenRead and ReadAllText use, so any
        // write to it shows up in those reads too.
        return this.content;
    }
    public override string ReadAllText()
    {
        return PrivobexLib.UTF8Encoding.GetString(this.content);
    }
}
