using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Privobex.Serialization;

namespace Privobex.Web.Handlers.Api;

/// <summary>
/// Base of the HTTP APIs: finds the request's API key (the X-ApiKey header, a "key" or "API_Key"
/// argument, or an "API_Key" property of a JSON body), runs the API, and logs the request with
/// what it answered. Errors are answered as plain text with their status code.
/// </summary>
[WriteExceptionsAsText]
public abstract class ApiKeySecuredHandler : IHttpAsyncHandler
{
    /// <summary>
    /// Set once by Initialize and shared by every API that does not override the lookup or the log.
    /// </summary>
    private static Func<string, IApiKeyData> defaultGetApiKeyByName;
    private static Func<LogRequestInput, Task> defaultLogRequest;

    internal static NativeApiData DefaultNativeApiData { get; private set; }

    /// <summary>
    /// Sets what APIs use unless they override it: the native API's database description, the
    /// key lookups and the request log.
    /// </summary>
    public static void Initialize(Type outputsType, Type tablesType, Func<IEnumerable<object>> getStoredProcs, Func<IEnumerable<IApiKeyData>> getApiKeys, Func<string, IApiKeyData> getApiKeyByName, Func<LogRequestInput, Task> logRequest)
    {
        // LazyEnumerable calls getStoredProcs on every enumeration, so the stored procedures are
        // not read at initialization.
        DefaultNativeApiData = new NativeApiData(outputsType, tablesType, new LazyEnumerable(getStoredProcs));
        defaultGetApiKeyByName = getApiKeyByName;
        defaultLogRequest = logRequest;
    }

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Taken before any work, so the log records when the request arrived.
        var requestDate = DateTimeOffset.Now;
        // Buffering lets the body be read several times: for a JSON key, by the API itself, and
        // again for the log.
        context.NativeContext.Request.EnableBuffering();

        // Sources are listed in order of precedence. The JSON body is read even when a header
        // supplies the key, because all arguments are evaluated before the call.
        var keyText = AH.CoalesceString(
            context.Request.Headers["X-ApiKey"],
            context.Request.QueryString["key"],
            context.Request.Form["key"],
            context.Request.QueryString["API_Key"],
            context.Request.Form["API_Key"],
            await ReadJsonApiKeyAsync(context.NativeContext.Request)
        );

        ApiKey key = null;
        // An unknown key text still reaches the API as a WrappedApiKey with a null Key, so the log
        // keeps the text that was sent.
        if (!string.IsNullOrEmpty(keyText) && this.TryGetApiKey(keyText, out var data))
            key = Persistence.DeserializeFromPersistedObjectXml(data.ApiKey_Configuration) as ApiKey;
        var apiKey = new WrappedApiKey(keyText, key);

        // Every write goes through the wrapper, so the log gets an exact copy of the response
        // body.
        using var output = new LoggedResponseStream(context.Response.OutputStream);
        try
        {
            await this.ProcessRequestInternalAsync(context, output, apiKey);
        }
        catch (HttpException ex)
        {
            // An HttpException is logged with its code and message and then rethrown, so the host
            // still answers it as text.
            await this.LogAsync(context, requestDate, apiKey, ex.HttpCode, Encoding.UTF8.GetBytes(ex.Message));
            throw;
        }

        // Reached only after a normal finish; logs the status the API set.
        await this.LogAsync(context, requestDate, apiKey, context.Response.StatusCode, output.ToArray());
    }

    protected abstract Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

    /// <summary>
    /// Without Initialize, nothing is logged.
    /// </summary>
    protected virtual Task LogRequestAsync(LogRequestInput request) => defaultLogRequest?.Invoke(request) ?? Task.CompletedTask;

    protected virtual bool TryGetApiKey(string name, out IApiKeyData key)
    {
        // Without Initialize, every key text is unknown.
        key = defaultGetApiKeyByName?.Invoke(name);
        return key != null;
    }

    private async Task LogAsync(AhHttpContext context, DateTimeOffset requestDate, WrappedApiKey apiKey, int statusCode, byte[] responseBody)
    {
        string requestBody = null;
        // The request body is skipped only when a known key forbids it; an unknown key's request
        // is always logged.
        if (apiKey.Key?.DoNotLogRequest != true)
        {
            var body = context.NativeContext.Request.Body;
            // Rewinds the buffered body, which the API may already have read to its end.
            body.Position = 0;
            requestBody = await new StreamReader(body, context.Request.ContentEncoding).ReadToEndAsync();
        }

        await this.LogRequestAsync(
            new LogRequestInput
            {
                ApiKey = apiKey.KeyText ?? "(not specified)",
                RequestDate = requestDate,
                RequestUrl = context.Request.RawUrl,
                RequestMethod = context.Request.HttpMethod,
                RequestIpAddress = context.Request.UserHostAddress,
                RequestBody = requestBody,
                ResponseStatusCode = statusCode,
                ResponseBody = apiKey.Key?.DoNotLogResponse == true ? null : Encoding.UTF8.GetString(responseBody)
            }
        );
    }

    private static async Task<string> ReadJsonApiKeyAsync(HttpRequest request)
    {
        // Only a JSON content type is parsed; any other body gives no key.
        if (request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) != true)
            return null;

        try
        {
            // leaveOpen keeps the request body usable after this reader is dropped.
            var text = await new StreamReader(request.Body, leaveOpen: true).ReadToEndAsync();
            // A blank body, or JSON that is an array or a bare value, gives null rather than an
            // error.
            var json = string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text) as JObject;
            // The property name is matched ignoring case, so "api_key" is found too.
            return (string)json?.Property("API_Key", StringComparison.OrdinalIgnoreCase)?.Value;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            // Malformed JSON only means there is no key here; the API itself decides what to do
            // with the body.
            return null;
        }
        finally
        {
            // Always rewinds, so the API reads the body from the start.
            request.Body.Position = 0;
        }
    }

    /// <summary>
    /// The key text of the request and, when it names a stored key, that key.
    /// </summary>
    public sealed class WrappedApiKey
    {
        internal WrappedApiKey(string keyText, ApiKey key)
        {
            this.KeyText = keyText;
            this.Key = key;
        }

        public string KeyText { get; }
        public ApiKey Key { get; }
    }

    /// <summary>
    /// Writes through to the response and keeps a copy of what was written, for the log.
    /// </summary>
    public sealed class LoggedResponseStream : Stream
    {
        private readonly Stream inner;
        /// <summary>
        /// Holds the whole response for the log; Length and Position report the captured bytes.
        /// </summary>
        private readonly MemoryStream captured = new();

        internal LoggedResponseStream(Stream inner) => this.inner = inner;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => this.captured.Length;
        public override long Position
        {
            get => this.captured.Position;
            set => throw new NotSupportedException();
        }

        public byte[] ToArray() => this.captured.ToArray();

        /// <summary>
        /// Flushes the response only; the in-memory copy needs no flushing.
        /// </summary>
        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Stream's default span and async writes route through this overload, so every write
        /// reaches both the response and the copy.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.inner.Write(buffer, offset, count);
            this.captured.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Defers the call, so each enumeration runs get() afresh.
    /// </summary>
    private sealed class LazyEnumerable(Func<IEnumerable<object>> get) : IEnumerable<object>
    {
        public IEnumerator<object> GetEnumerator() => get().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
