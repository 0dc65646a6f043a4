#nullable enable
using System;
using System.IO;

namespace Privobex.IO;

/// <summary>
/// A read/write stream for temporary data: it is kept in memory until it grows past <see cref="MemoryThreshold"/> bytes,
/// then moved to a temporary file that is deleted when the stream is closed.
/// </summary>
public sealed class TemporaryStream : Stream
{
    public const int MemoryThreshold = 1024 * 1024;

    private Stream inner;

    public TemporaryStream()
    {
        this.inner = new MemoryStream();
    }
    private TemporaryStream(Stream inner)
    {
        this.inner = inner;
    }

    /// <summary>
    /// Returns a stream for about <paramref name="expectedLength"/> bytes: in memory if that is small, otherwise a temporary file from the start.
    /// </summary>
    public static TemporaryStream Create(long expectedLength) => expectedLength > MemoryThreshold ? new TemporaryStream(CreateFileStream()) : new TemporaryStream();

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => true;
    public override long Length => this.inner.Length;
    public override long Position
    {
        get => this.inner.Position;
        set => this.inner.Position = value;
    }

    public override void Flush() => this.inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => this.inner.Read(buffer);
    public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
    public override void SetLength(long value)
    {
        this.EnsureCapacity(value);
        this.inner.SetLength(value);
    }
    public override void Write(byte[] buffer, int offset, int count) => this.Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        this.EnsureCapacity(this.inner.Position + buffer.Length);
        this.inner.Write(buffer);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            this.inner.Dispose();

        base.Dispose(disposing);
    }

    private void EnsureCapacity(long length)
    {
        if (length <= MemoryThreshold || this.inner is not MemoryStream memory)
            return;

        var position = memory.Position;
        var file = CreateFileStream();
        memory.Position = 0;
        memory.CopyTo(file);
        file.Position = position;
        this.inner = file;
        memory.Dispose();
    }

    private static FileStream CreateFileStream() => new(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
}
