using System;
using System.IO;
using System.Text.Json;

#nullable enable

namespace Privobex.Data;

/// <summary>
/// A <see cref="Utf8JsonReader"/> over a stream too large to hold in memory: the stream is read
/// into a buffer that grows only when a single token (or a value read with
/// <see cref="ParseValue"/>) does not fit.
/// </summary>
public ref struct Utf8JsonStreamReader
{
    private readonly Stream stream;
    private byte[] buffer;
    private int length;
    private bool finalBlock;
    private Utf8JsonReader reader;

    public Utf8JsonStreamReader(Stream stream)
    {
        this.stream = stream;
        this.buffer = new byte[64 * 1024];
        this.reader = new Utf8JsonReader([], false, default);
    }

    public readonly JsonTokenType TokenType => this.reader.TokenType;

    public bool Read()
    {
        while (!this.reader.Read())
        {
            if (this.finalBlock)
                return false;
            this.Fill();
        }
        return true;
    }

    /// <summary>
    /// Parses the value that follows the current property name, leaving the reader on its last
    /// token.
    /// </summary>
    public JsonElement ParseValue()
    {
        while (true)
        {
            var lookahead = this.reader;
            if (lookahead.Read() && lookahead.TrySkip())
                break;
            if (this.finalBlock)
                throw new JsonException("Unexpected end of JSON data.");
            this.Fill();
        }
        return JsonElement.ParseValue(ref this.reader);
    }

    public readonly string? GetString() => this.reader.GetString();
    public readonly int GetInt32() => this.reader.GetInt32();
    public readonly long GetInt64() => this.reader.GetInt64();
    public readonly decimal GetDecimal() => this.reader.GetDecimal();
    public readonly bool GetBoolean() => this.reader.GetBoolean();
    public readonly DateTime GetDateTime() => this.reader.GetDateTime();
    public readonly byte[] GetBytesFromBase64() => this.reader.GetBytesFromBase64();
    public readonly bool ValueTextEquals(ReadOnlySpan<byte> utf8Text) => this.reader.ValueTextEquals(utf8Text);

    /// <summary>
    /// Keeps the bytes the reader has not consumed yet and appends more from the stream.
    /// </summary>
    private void Fill()
    {
        var consumed = (int)this.reader.BytesConsumed;
        var remaining = this.length - consumed;
        if (remaining == this.buffer.Length)
        {
            var larger = new byte[this.buffer.Length * 2];
            this.buffer.AsSpan(consumed, remaining).CopyTo(larger);
            this.buffer = larger;
        }
        else
        {
            this.buffer.AsSpan(consumed, remaining).CopyTo(this.buffer);
        }

        this.length = remaining;
        while (this.length < this.buffer.Length)
        {
            var read = this.stream.Read(this.buffer, this.length, this.buffer.Length - this.length);
            if (read == 0)
            {
                this.finalBlock = true;
                break;
            }
            this.length += read;
        }

        this.reader = new Utf8JsonReader(this.buffer.AsSpan(0, this.length), this.finalBlock, this.reader.CurrentState);
    }
}
