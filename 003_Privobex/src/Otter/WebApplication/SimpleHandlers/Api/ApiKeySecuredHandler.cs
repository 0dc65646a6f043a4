/*
 * Runs an API request for a derived handler and records each call, including its API key, request
 * body, response body and status code, in the database. The key is read from a header, a JSON body
 * or form/query fields, then looked up and wrapped before the derived handler runs. The derived
 * handler writes to a LoggedResponseStream, which passes bytes on to the response and also keeps a
 * copy for the access log. When AllowGZip is on and the client supports it, the response is
 * compressed into memory so its Content-Length can be sent. A HandlerException is logged with its
 * message as the body and then rethrown to ApiHandlerBase.
 */
using System;
using Privobex.IO;
using static Privobex.PrivobexLib;
using Privobex.Otter.ApiKeys;
using Privobex.Otter.Data;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web;

#pragma warning disable

namespace Privobex.Otter.WebApplication.SimpleHandlers.Api
{
    internal abstract class ApiKeySecuredHandler : ApiHandlerBase
    {
        /// <summary>
        /// Derived handlers write their response body to output; apiKey is never null, but its Key
        /// is null when no key was sent or the name is not in the database.
        /// </summary>
        protected abstract Task ProcessRequestInternalAsync(HttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);
        protected sealed override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // The key is resolved before the derived handler runs, so in the JSON case the request
            // body has already been read at that point.
            var apiKey = this.TryGetApiKey(context);

            try
            {
                if (this.AllowGZip && context.CompressionSupported())
                {
                    context.Response.AppendHeader("Content-Encoding", "gzip");
                    // The whole compressed response is built in memory first, because its length
                    // is only known after compression.
                    using (var buffer = new MemoryStream())
                    {
                        //***leaveOpen*** must be set to true, this ensures that the buffer stream is not disposed here
                        using (var gzipStream = new GZipStream(buffer, CompressionMode.Compress, true))
                        using (var logStream = new LoggedResponseStream(gzipStream))
                        {
                            await this.ProcessRequestInternalAsync(context, logStream, apiKey);

                            // The logged bytes are the uncompressed ones, because logStream sits
                            // in front of the GZipStream.
                            await LogApiAccess(context.Request, logStream.ToArray(), apiKey, context.Response.StatusCode);
                        }

                        // By now the GZipStream has been disposed and has written its final block,
                        // so buffer.Length is the full compressed size.
                        context.Response.BufferOutput = false;
                        context.Response.AppendHeader("Content-Length", buffer.Length.ToString());
                        // Rewinds to the start; without this, CopyToAsync would copy nothing
                        // because the position is at the end.
                        buffer.Position = 0;
                        await buffer.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else
                {
                    using (var logStream = new LoggedResponseStream(context.Response.OutputStream))
                    {
                        await this.ProcessRequestInternalAsync(context, logStream, apiKey);

                        await LogApiAccess(context.Request, logStream.ToArray(), apiKey, context.Response.StatusCode);
                    }
                }
            }
            catch (HandlerException ex)
            {
                // The exception message's UTF-8 bytes stand in for the response body in the log,
                // and rethrowing lets ApiHandlerBase write the error response.
                await LogApiAccess(context.Request, UTF8Encoding.GetBytes(ex.Message), apiKey, ex.StatusCode);
                throw;
            }
        }

       
        /// <summary>
        /// Off by default; a derived handler overrides this to allow gzip.
        /// </summary>
        protected virtual bool AllowGZip => false;

        /// <summary>
        /// The X-ApiKey header wins; otherwise a JSON body is checked, and for any other content
        /// type the query string and form fields are checked.
        /// </summary>
        private WrappedApiKey TryGetApiKey(HttpContext context)
        {
            string keyText = null;
            var headerKey = context.Request.Headers["X-ApiKey"];
            if (!string.IsNullOrEmpty(headerKey))
            {
                keyText = headerKey;
            }
            else if (context.Request.ContentType == "application/json")
            {
                // The content type is compared exactly, so "application/json; charset=utf-8" skips
                // this branch and uses the query/form lookup instead.
                var json = JObject.Load(new JsonTextReader(new StreamReader(context.Request.InputStream, context.Request.ContentEncoding)));
                foreach (var property in json.Properties())
                {
                    if (string.Equals(property.Name, "API_Key", StringComparison.OrdinalIgnoreCase))
                        keyText = (string)property;
                }
            }
            else
            {
                // The lookup order is query "key", form "key", query "API_Key", form "API_Key";
                // the first non-null value is used.
                keyText = context.Request.QueryString["key"] ?? context.Request.Form["key"] ?? context.Request.QueryString["API_Key"] ?? context.Request.Form["API_Key"];
            }

            return new WrappedApiKey(keyText);
        }

        /// <summary>
        /// Holds the raw key text, which is null when empty, and the ApiKey deserialized from its
        /// stored XML configuration, which is null when the name is unknown.
        /// </summary>
        protected sealed class WrappedApiKey
        {
            public WrappedApiKey(string text)
            {
                if (!string.IsNullOrEmpty(text))
                {
                    this.KeyText = text;

                    var dbKey = DB.ApiKeys_GetApiKeyByName(text);
                    if (dbKey != null)
                    {
                        this.Key = (ApiKey)Serialization.Persistence.DeserializeFromPersistedObjectXml(dbKey.ApiKey_Configuration);
                    }
                }
            }

            public string KeyText { get; }
            public ApiKey Key { get; }
        }
        /// <summary>
        /// Passes every write on to the inner stream and keeps a copy in memory, so the response
        /// body can be logged afterwards.
        /// </summary>
        protected sealed class LoggedResponseStream : Stream
        {
            private Stream inner;
            private SlimMemoryStream captured;

            public LoggedResponseStream(Stream inner)
            {
                if (inner == null)
                    throw new System.ArgumentNullException(nameof(inner));

                this.inner = inner;
                this.captured = new SlimMemoryStream();
            }

            public byte[] ToArray() => this.captured.ToArray();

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
            /// <summary>
            /// Only the inner stream is read; the copy's position is moved forward by the same
            /// count so the two stay in step.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = this.inner.Read(buffer, offset, count);
                this.captured.Position += read;
                return read;
            }
            public override int ReadByte()
            {
                int newByte = this.inner.ReadByte();
                if (newByte >= 0)
                {
                    this.captured.Position++;
                }

                return newByte;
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
            /// Only the in-memory copy is disposed; the inner stream stays with whoever created it.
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


        private static async Task LogApiAccess(HttpRequest request, byte[] responseBody, WrappedApiKey apiKey, int responseCode)
        {
            using (var captured = new SlimMemoryStream())
            {
                // Copies the request body from its current position, so any part that was already
                // read is not included.
                await request.InputStream.CopyToAsync(captured);

                // A missing key is logged as "(not specified)"; the time is recorded in UTC.
                await new DB.Context(false).ApiKeys_LogRequestAsync(
                    apiKey.KeyText ?? "(not specified)",
                    DateTime.UtcNow,
                    request.RawUrl,
                    request.HttpMethod,
                    request.UserHostAddress,
                    responseCode,
                    captured.ToArray(),
                    responseBody
                );
            }
        }
    }
}
