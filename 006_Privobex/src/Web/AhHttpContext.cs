using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Threading;
using System.Web;
using NativeHttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace Privobex.Web;

/// <summary>
/// The request context that handlers and pages see, over the ASP.NET Core context. The object
/// for a request is always a System.Web.HttpContext, so it can be passed to either name.
/// </summary>
public abstract class AhHttpContext
{
    private static readonly AsyncLocal<AhHttpContext> current = new();

    private protected AhHttpContext(NativeHttpContext nativeContext)
    {
        this.NativeContext = nativeContext;
        this.Request = new HttpRequest(nativeContext.Request);
        this.Response = new HttpResponse(nativeContext.Response);
        this.Server = new AhHttpServerUtility(this);
        this.User = nativeContext.User;
    }

    public static AhHttpContext Current
    {
        get => current.Value;
        internal set => current.Value = value;
    }

    public NativeHttpContext NativeContext { get; }
    public HttpRequest Request { get; }
    public HttpResponse Response { get; }
    public AhHttpServerUtility Server { get; }
    public IPrincipal User { get; set; }
    public IHttpAsyncHandler Handler { get; set; }
    public Exception Error { get; internal set; }
    public IDictionary<object, object> Items => this.NativeContext.Items;
    public MemoryCache Cache => MemoryCache.Default;
    public CancellationToken CancellationToken => this.NativeContext.RequestAborted;

    public bool CompressionSupported()
    {
        var acceptEncoding = this.Request.Headers["Accept-Encoding"];
        return acceptEncoding != null && acceptEncoding.Contains("gzip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the response stream, gzip-compressed when the client accepts it. Disposing the
    /// returned stream leaves the response stream open.
    /// </summary>
    public Stream GetOutputStreamWithCompression()
    {
        if (!this.CompressionSupported())
            return new WrapperStream(this.Response.OutputStream);

        this.Response.AppendHeader("Content-Encoding", "gzip");
        return new GZipStream(this.Response.OutputStream, CompressionLevel.Fastest, true);
    }

    /// <summary>
    /// Lets clients cache the response; when the request already holds this version, the response
    /// becomes a 304 with no body and true is returned.
    /// </summary>
    public bool EnableCaching(DateTime lastModified, string etag)
    {
        var quotedETag = string.IsNullOrEmpty(etag) ? null : "\"" + etag.Trim('"') + "\"";
        this.Response.AppendHeader("Last-Modified", lastModified.ToUniversalTime().ToString("R"));
        if (quotedETag != null)
            this.Response.AppendHeader("ETag", quotedETag);

        bool notModified = quotedETag != null
            ? this.Request.Headers["If-None-Match"] == quotedETag
            : DateTime.TryParse(this.Request.Headers["If-Modified-Since"], out var since) && since.ToUniversalTime() >= lastModified.ToUniversalTime().AddSeconds(-1);

        if (notModified)
        {
            this.Response.StatusCode = 304;
            this.Response.SuppressContent = true;
        }

        return notModified;
    }

    private sealed class WrapperStream : Stream
    {
        private readonly Stream inner;
        public WrapperStream(Stream inner) => this.inner = inner;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);
    }
}
