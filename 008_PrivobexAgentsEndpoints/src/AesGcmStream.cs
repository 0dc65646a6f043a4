#nullable enable
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Endpoints;

/// <summary>
/// A stream whose writes cross as AES-GCM records (plain length, ciphertext, tag). Each side first sends a random nonce
/// of its own; the nonces of a record are that side's nonce with the record's number mixed in, and both nonces (in
/// sending order) are authenticated with each record, so a record can be neither replayed nor sent back.
/// </summary>
internal sealed class AesGcmStream : Stream
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Longer writes are split into records. For example, 150,000 bytes become records of 65,536,
    /// 65,536 and 18,928 bytes, and a reader rejects any record above this size.
    /// </summary>
    private const int MaxRecordSize = 64 * 1024;

    private readonly Stream inner;
    private readonly AesGcm aes;
    private readonly byte[] sendNonce;
    private readonly byte[] receiveNonce;
    private readonly byte[] sendData;
    private readonly byte[] receiveData;
    /// <summary>
    /// Record counts per direction, so with one key every record uses a nonce not used before in
    /// that direction.
    /// </summary>
    private long sent;
    private long received;
    private byte[] plain = [];
    private int plainOffset;

    private AesGcmStream(Stream inner, byte[] key, byte[] localNonce, byte[] remoteNonce)
    {
        this.inner = inner;
        this.aes = new AesGcm(key, TagSize);
        this.sendNonce = localNonce;
        this.receiveNonce = remoteNonce;
        // What one side sends as local+remote, the other checks as remote+local, so the associated
        // data matches on both ends.
        this.sendData = [.. localNonce, .. remoteNonce];
        this.receiveData = [.. remoteNonce, .. localNonce];
    }

    public static async Task<AesGcmStream> CreateAsync(Stream inner, byte[] key)
    {
        var local = RandomNumberGenerator.GetBytes(NonceSize);
        // The nonce is written and flushed before reading, so both sides can send first without
        // waiting on each other.
        await inner.WriteAsync(local).ConfigureAwait(false);
        await inner.FlushAsync().ConfigureAwait(false);

        var remote = new byte[NonceSize];
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            try
            {
                await inner.ReadExactlyAsync(remote, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                throw new IOException("The other side did not begin the encrypted exchange; it may have no encryption key.");
            }
        }
        // Equal nonces would give both directions the same nonce sequence under one key.
        if (remote.AsSpan().SequenceEqual(local))
            throw new InvalidDataException("The other side sent back this side's nonce.");

        return new AesGcmStream(inner, key, local, remote);
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (!buffer.IsEmpty)
        {
            var chunk = buffer[..Math.Min(buffer.Length, MaxRecordSize)];
            buffer = buffer[chunk.Length..];

            // The layout is a 4-byte little-endian length, then ciphertext of that length, then a
            // 16-byte tag; a 100-byte chunk becomes a 120-byte record.
            var record = new byte[4 + chunk.Length + TagSize];
            BinaryPrimitives.WriteInt32LittleEndian(record, chunk.Length);
            // The post-increment makes the first record number 0.
            this.aes.Encrypt(Nonce(this.sendNonce, this.sent++), chunk.Span, record.AsSpan(4, chunk.Length), record.AsSpan(4 + chunk.Length), this.sendData);
            await this.inner.WriteAsync(record, cancellationToken).ConfigureAwait(false);
        }
    }
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // A new record is read only after the previous one has been fully handed out, so a single
        // call never returns bytes from two records.
        if (this.plainOffset == this.plain.Length)
        {
            var header = new byte[4];
            int n = await this.inner.ReadAtLeastAsync(header, 4, false, cancellationToken).ConfigureAwait(false);
            // No bytes before a header means a clean end, while a partial header means truncated
            // input.
            if (n == 0)
                return 0;
            if (n < 4)
                throw new EndOfStreamException();

            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // Checked before allocating, so a corrupt header cannot cause a buffer larger than 64
            // KiB plus the tag.
            if (length is < 0 or > MaxRecordSize)
                throw new InvalidDataException("Invalid record length.");

            var record = new byte[length + TagSize];
            await this.inner.ReadExactlyAsync(record, cancellationToken).ConfigureAwait(false);
            var plain = new byte[length];
            try
            {
                // The counter advances even when decryption fails, so the stream is out of step
                // after that exception.
                this.aes.Decrypt(Nonce(this.receiveNonce, this.received++), record.AsSpan(0, length), record.AsSpan(length), plain, this.receiveData);
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new InvalidDataException("The data received could not be decrypted; the two sides have different encryption keys.");
            }

            this.plain = plain;
            this.plainOffset = 0;
        }

        int count = Math.Min(buffer.Length, this.plain.Length - this.plainOffset);
        this.plain.AsMemory(this.plainOffset, count).CopyTo(buffer);
        this.plainOffset += count;
        return count;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    /// <summary>
    /// The synchronous members block on the asynchronous ones.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) => this.WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override int Read(byte[] buffer, int offset, int count) => this.ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task FlushAsync(CancellationToken cancellationToken) => this.inner.FlushAsync(cancellationToken);
    public override void Flush() => this.inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing this stream also disposes the inner stream.
            this.inner.Dispose();
            this.aes.Dispose();
        }

        base.Dispose(disposing);
    }

    private static byte[] Nonce(byte[] baseNonce, long number)
    {
        var nonce = (byte[])baseNonce.Clone();
        // Bytes 4 to 11, read as a little-endian long, are XORed with the record number while
        // bytes 0 to 3 stay unchanged. Number 1 flips the lowest bit of byte 4.
        BinaryPrimitives.WriteInt64LittleEndian(nonce.AsSpan(4), BinaryPrimitives.ReadInt64LittleEndian(nonce.AsSpan(4)) ^ number);
        return nonce;
    }
}
