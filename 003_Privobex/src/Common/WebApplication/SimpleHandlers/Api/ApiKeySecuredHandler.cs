/*
 * Handles API requests that carry an API key. The key text is read from a header, a JSON body or
 * query/form fields, and is wrapped with its stored configuration. That key and a tee'd response
 * stream go to the subclass's three-argument ProcessRequestInternalAsync. Everything the subclass
 * writes is sent and captured. Afterwards the captured response, status code and request are
 * logged against the key, unless the subclass set SkipLoggingResponse. When AllowGZip is true and
 * the client accepts compression, output is compressed into memory first so Content-Length can be
 * set. A HandlerException is logged with its message as the body, then rethrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using Privobex.IO;
using Privobex.Otter.Data;
using Privobex.Serialization;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    /// <summary>
    /// Subclasses implement only the three-argument overload; the one-argument override is sealed,
    /// so key extraction and logging wrap every subclass.
    /// </summary>
    internal abstract class ApiKeySecuredHandler : SharedApiHandler
    {
        /// <summary>
        /// The key arrives as found in the request and is not validated: Key is null when nothing
        /// was sent or the name is unknown, so a subclass that needs a permitted key has to check
        /// it, for example with ValidateKey.
        /// </summary>
        protected abstract Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, ApiKeySecuredHandler.WrappedApiKey apiKey);

        protected sealed override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // The key is read before the try so the catch can log against it; reading a JSON body
            // here consumes the request stream, which RequestInputStreamReader rewinds when it is
            // seekable.
            var apiKey = this.TryGetApiKey(context);
            try
            {
                if (this.AllowGZip && context.CompressionSupported())
                {
                    using (var buffer = new MemoryStream())
                    {
                        // The GZip stream leaves buffer open (last argument true), and both usings
                        // end before the headers below because disposing the GZip stream writes
                        // its final block, so buffer.Length is the full compressed size only
                        // afterwards. The tee sits above the compressor, so the log holds the
                        // uncompressed bytes.
                        using (var gzipStream = new GZipStream(buffer, CompressionMode.Compress, true))
                        using (var stream = new LoggedResponseStream(gzipStream))
                        {
                            await this.ProcessRequestInternalAsync(context, stream, apiKey);
                            // Logging happens inside the using, while the captured bytes are still
                            // held.
                            if (!stream.SkipLoggingResponse)
                                await LogApiAccess(context.Request, stream.ToArray(), apiKey, context.Response.StatusCode);
                        }

                        // Headers are added only after the handler returned normally; a
                        // HandlerException thrown above skips straight to the catch.
                        context.Response.AppendHeader("Content-Encoding", "gzip");
                        context.Response.AppendHeader("Content-Length", buffer.Length.ToString());
                        context.Response.BufferOutput = false;
                        // Writing left the position at the end, and CopyToAsync copies from the
                        // current position.
                        buffer.Position = 0L;

                        await buffer.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else
                {
                    // Without compression the handler writes straight to the response while the
                    // tee keeps a copy for the log.
                    using (var stream = new LoggedResponseStream(context.Response.OutputStream))
                    {
                        await this.ProcessRequestInternalAsync(context, stream, apiKey);
                        if (!stream.SkipLoggingResponse)
                            await LogApiAccess(context.Request, stream.ToArray(), apiKey, context.Response.StatusCode);
                        return;
                    }
                }
            }
            catch (HandlerException ex)
            {
                // The exception message is logged as the response body with the exception's
                // StatusCode; rethrowing passes the error on to the caller of this method.
                await LogApiAccess(context.Request, PrivobexLib.UTF8Encoding.GetBytes(ex.Message), apiKey, ex.StatusCode);
                throw;
            }
        }

        /// <summary>
        /// Off by default; a subclass overrides it to true to enable the gzip path, which is still
        /// skipped when the client does not support compression.
        /// </summary>
        protected virtual bool AllowGZip => false;

        /// <summary>
        /// Checks run in a fixed order, each with its own status: no keys configured at all gives
        /// 409, a null or empty key 400, an unknown name 403, and a known key without native API
        /// permission 403 from the overload below. Example: any key sent while the key table is
        /// empty fails with 409 before its name is looked up.
        /// </summary>
        public static void ValidateKey(string requestApiKey)
        {
            if (!new DB.Context(false).ApiKeys_GetApiKeys().Any())
                throw new HandlerException(HttpStatusCode.Conflict, "The native API is not enabled because there are no API keys configured.");

            if (string.IsNullOrEmpty(requestApiKey))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing \"API_Key\" argument.");

            var key = DB.ApiKeys_GetApiKeyByName(requestApiKey);
            if (key == null)
                throw new HandlerException(HttpStatusCode.Forbidden, "The specified API key was not found.");

            ValidateKey((Otter.ApiKeys.ApiKey)Persistence.DeserializeFromPersistedObjectXml(key.ApiKey_Configuration));
        }
        /// <summary>
        /// The null-conditional comparison treats a null key like one whose AllowNativeApi is not
        /// true, so both are forbidden.
        /// </summary>
        public static void ValidateKey(Otter.ApiKeys.ApiKey key)
        {
            if (key?.AllowNativeApi != true)
                throw new HandlerException(HttpStatusCode.Forbidden, "Use of the native API is forbidden with the specified API key.");
        }

        /// <summary>
        /// Sources are tried in priority order and the first that applies wins: the X-ApiKey
        /// header; otherwise, for a JSON content type, the API_Key property of the body; otherwise
        /// query string then form, trying key before API_Key. A JSON request without that property
        /// yields null even when the query string has a key.
        /// </summary>
        private WrappedApiKey TryGetApiKey(HttpContext context)
        {
            string keyText = null;

            var headerValue = context.Request.Headers["X-ApiKey"];
            if (!string.IsNullOrEmpty(headerValue))
            {
                keyText = headerValue;
            }
            else if (context.Request.ContentType?.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
            {
                using (var str = new RequestInputStreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                using (var jsonReader = new JsonTextReader(str))
                {
                    var root = JObject.Load(jsonReader);
                    // Property names match case-insensitively; if several differ only in case, the
                    // last one read wins.
                    foreach (var prop in root.Properties())
                    {
                        if (string.Equals(prop.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                            keyText = (string)prop;
                    }
                }
            }
            else
            {
                keyText = context.Request.QueryString["key"] ?? context.Request.Form["key"] ?? context.Request.QueryString["API_Key"] ?? context.Request.Form["API_Key"];
            }

            // Wraps even a null text; the database lookup and deserialisation happen in the
            // WrappedApiKey constructor.
            return new WrappedApiKey(keyText);
        }
        /// <summary>
        /// Copies the request input stream from its current position into memory and stores it with
        /// the response bytes, URL, method, client address and UTC time. A key that was never sent
        /// is logged as (not specified); a name that was sent but not found is logged as given.
        /// </summary>
        private static async Task LogApiAccess(HttpRequest request, byte[] responseBody, WrappedApiKey apiKey, int responseCode)
        {
            using (var requestBody = new SlimMemoryStream())
            {
                await request.InputStream.CopyToAsync(requestBody).ConfigureAwait(false);

                await DB.ApiKeys_LogRequestAsync(
                    apiKeyName: apiKey.KeyText ?? "(not specified)",
                    date: DateTime.UtcNow,
                    url: request.RawUrl,
                    httpMethod: request.HttpMethod,
                    ipAddress: request.UserHostAddress,
                    statusCode: responseCode,
                    requestBody: requestBody.ToArray(),
                    responseBody: responseBody
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Keeps the raw text even when no stored key matches, so logs show what was sent; Key is
        /// non-null only when the name was found and its configuration deserialised.
        /// </summary>
        protected sealed class WrappedApiKey
        {
            public WrappedApiKey(string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    this.KeyText = text;
                    var key = DB.ApiKeys_GetApiKeyByName(text);
                    if (key != null)
                        this.Key = (Otter.ApiKeys.ApiKey)Persistence.DeserializeFromPersistedObjectXml(key.ApiKey_Configuration);
                }
            }
            public string KeyText { get; }
            public Otter.ApiKeys.ApiKey Key { get; }
        }
        /// <summary>
        /// Reads the JSON body without closing the request stream: both constructors pass leaveOpen
        /// true and a 1024-character buffer. The one-argument form reads UTF-8 and honours
        /// byte-order marks; the two-argument form uses the given encoding and ignores them.
        /// </summary>
        protected sealed class RequestInputStreamReader : StreamReader
        {
            // see https://docs.microsoft.com/en-us/dotnet/api/system.io.streamreader.-ctor#System_IO_StreamReader__ctor_System_IO_Stream_System_Text_Encoding_System_Boolean_System_Int32_System_Boolean_
            public RequestInputStreamReader(Stream stream) : base(stream, PrivobexLib.UTF8Encoding, true, 1024, true)
            {
            }
            public RequestInputStreamReader(Stream stream, System.Text.Encoding encoding) : base(stream, encoding, false, 1024, true)
            {
            }

            /// <summary>
            /// After disposing the reader, a seekable base stream is rewound to 0 so later reads of
            /// the same request body, such as the copy in LogApiAccess, start from the beginning.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && this.BaseStream != null)
                {
                    base.Dispose(disposing);
                    if (this.BaseStream.CanSeek)
                        this.BaseStream.Position = 0;
                }
            }
        }
        /// <summary>
        /// Tee stream: every write goes to the inner stream and to an in-memory copy that ToArray
        /// returns for logging. Reads and seeks only move the copy's position in step with the
        /// inner stream.
        /// </summary>
        protected sealed class LoggedResponseStream : Stream
        {
            private Stream inner;
            private SlimMemoryStream captured;

            public LoggedResponseStream(Stream inner)
            {
                if (inner == null)
                    throw new ArgumentNullException(nameof(inner));

                this.inner = inner;
                this.captured = new SlimMemoryStream();
            }

            public bool SkipLoggingResponse { get; set; }

            /// <summary>
            /// Returns null while SkipLoggingResponse is set, otherwise every byte written so far.
            /// </summary>
            public byte[] ToArray()
            {
                if (this.SkipLoggingResponse)
                    return null;

                return this.captured.ToArray();
            }

            public override bool CanRead => this.inner.CanRead;
            public override bool CanSeek => this.inner.CanSeek;
            public override bool CanWrite => this.inner.CanWrite;
            public override long Length => this.inner.Length;
            public override long Position
            {
                get => this.inner.Position;
                set
                {
                    this.inner.Position = value;
                    this.captured.Position = value;
                }
            }

            public override void Flush()
            {
                this.inner.Flush();
                this.captured.Flush();
            }
            public override int Read(byte[] buffer, int offset, int count)
            {
                int result = this.inner.Read(buffer, offset, count);
                this.captured.Position += result;
                return result;
            }
            public override int ReadByte()
            {
                int result = this.inner.ReadByte();
                if (result >= 0)
                    this.captured.Position++;

                return result;
            }
            public override long Seek(long offset, SeekOrigin origin)
            {
                this.captured.Seek(offset, origin);
                return this.inner.Seek(offset, origin);
            }
            public override void SetLength(long value)
            {
                this.inner.SetLength(value);
                this.captured.SetLength(value);
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                this.inner.Write(buffer, offset, count);
                this.captured.Write(buffer, offset, count);
            }
            public override void WriteByte(byte value)
            {
                this.inner.WriteByte(value);
                this.captured.WriteByte(value);
            }

            /// <summary>
            /// Only the captured copy is disposed; the inner stream stays open for its owner to
            /// close, such as the using block that ends the GZip stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    this.captured?.Dispose();
                }
            }
        }
    }
}
