using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNetCore.Http;
using HttpResponse = Microsoft.AspNetCore.Http.HttpResponse;
using Microsoft.Net.Http.Headers;

namespace Privobex.Web;

/// <summary>
/// The response of a request. Output is held in a buffer until the request ends or Flush is
/// called, so Clear and Redirect can still discard what was written.
/// </summary>
public class AhHttpResponse
{
    /// <summary>
    /// The native response carries status, headers and cookies at once; only the body waits in the
    /// buffer below.
    /// </summary>
    private readonly HttpResponse native;
    /// <summary>
    /// Holds the body until Flush or FlushAsync, so Clear and Redirect can still drop it.
    /// </summary>
    private readonly MemoryStream buffer = new();
    private StreamWriter output;
    private AhHttpCookieCollection cookies;

    private protected AhHttpResponse(HttpResponse native)
    {
        this.native = native;
        this.Cache = new HttpCachePolicy(native);
    }

    public int StatusCode
    {
        get => this.native.StatusCode;
        set => this.native.StatusCode = value;
    }
    public string ContentType
    {
        get => this.native.ContentType;
        set => this.native.ContentType = value;
    }
    public bool BufferOutput { get; set; } = true;
    public bool IsRequestBeingRedirected { get; private set; }
    public bool SuppressContent { get; set; }
    public HttpCachePolicy Cache { get; }
    public AhHttpCookieCollection Cookies => this.cookies ??= new AhHttpCookieCollection(this.native.Cookies);

    /// <summary>
    /// Minutes until the response expires in client caches.
    /// </summary>
    public int Expires
    {
        // The value is in minutes and is written in RFC 1123 form ("R"); 30 gives the current UTC
        // time plus 30 minutes.
        set => this.native.Headers.Expires = DateTime.UtcNow.AddMinutes(value).ToString("R");
    }

    /// <summary>
    /// AutoFlush puts each write into the buffer at once, so the buffer always holds all text
    /// written so far. The text is UTF-8 without a byte order mark.
    /// </summary>
    public TextWriter Output => this.output ??= new StreamWriter(new UnclosableStream(this.buffer), new UTF8Encoding(false), 4096, true) { AutoFlush = true };
    public Stream OutputStream
    {
        get
        {
            // Pending text goes into the buffer first, so bytes written to the stream land after
            // it.
            this.output?.Flush();
            // The wrapper lets callers dispose the stream without closing the buffer.
            return new UnclosableStream(this.buffer);
        }
    }

    public void Write(string s) => this.Output.Write(s);
    public void AddHeader(string name, string value) => this.AppendHeader(name, value);
    public void AppendHeader(string name, string value) => this.native.Headers.Append(name, value);

    public void Clear()
    {
        // Pending writer text is moved into the buffer before truncating, so none of it reaches
        // the buffer after it is emptied.
        this.output?.Flush();
        this.buffer.SetLength(0);
    }

    public void Redirect(string url) => this.Redirect(url, false);
    public void Redirect(string url, bool permanent)
    {
        // Drops any buffered body, so the redirect sends only the status and Location.
        this.Clear();
        this.native.StatusCode = permanent ? 301 : 302;
        this.native.Headers.Location = url;
        this.IsRequestBeingRedirected = true;
    }

    /// <summary>
    /// Redirects and ends the request: pages stop before rendering once redirected.
    /// </summary>
    public void RedirectAndCompleteRequest(string url) => this.Redirect(url);

    /// <summary>
    /// Sends the buffered output; headers can no longer change afterwards.
    /// </summary>
    public void Flush()
    {
        this.output?.Flush();
        // With SuppressContent the body is discarded but the buffer is still emptied.
        if (this.buffer.Length > 0 && !this.SuppressContent)
        {
            // GetBuffer returns the whole backing array, which can be longer than the data, so
            // only Length bytes are written.
            this.native.Body.Write(this.buffer.GetBuffer(), 0, (int)this.buffer.Length);
            this.native.Body.Flush();
        }

        this.buffer.SetLength(0);
    }

    /// <summary>
    /// Sends the stream as a file download, after anything already buffered.
    /// </summary>
    public async Task TransmitStreamAsync(Stream stream, string fileName, string contentType, long? contentLength = null)
    {
        this.ContentType = contentType;
        if (!string.IsNullOrEmpty(fileName))
        {
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(fileName);
            this.native.Headers.ContentDisposition = disposition.ToString();
        }

        // For a seekable stream the rest from the current position is sent: length 1000 at
        // position 200 gives 800.
        if (contentLength == null && stream.CanSeek)
            contentLength = stream.Length - stream.Position;
        // Buffered bytes go out ahead of the stream, so Content-Length is set only when nothing is
        // buffered.
        if (contentLength != null && this.buffer.Length == 0)
            this.native.ContentLength = contentLength;

        // Buffered output and headers go out before the file's bytes.
        await this.FlushAsync();
        // The copy stops when the client aborts the request.
        await stream.CopyToAsync(this.native.Body, this.native.HttpContext.RequestAborted);
    }

    internal async Task FlushAsync()
    {
        this.output?.Flush();
        if (this.buffer.Length > 0 && !this.SuppressContent)
            await this.native.Body.WriteAsync(this.buffer.GetBuffer().AsMemory(0, (int)this.buffer.Length));

        this.buffer.SetLength(0);
    }

    /// <summary>
    /// A view of the buffer that Flush and Dispose leave alone and that cannot be truncated.
    /// </summary>
    private sealed class UnclosableStream : Stream
    {
        private readonly Stream inner;
        public UnclosableStream(Stream inner) => this.inner = inner;
        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => true;
        public override long Length => this.inner.Length;
        public override long Position { get => this.inner.Position; set => this.inner.Position = value; }
        public override void Flush()
        {
        }
        public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => this.inner.Write(buffer);
    }
}
