using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace Privobex.Web;

public class AhHttpRequest
{
    private readonly HttpRequest native;
    private NameValueCollection queryString;
    private NameValueCollection form;
    private NameValueCollection headers;
    private NameValueCollection serverVariables;
    private AhHttpCookieCollection cookies;

    private protected AhHttpRequest(HttpRequest native) => this.native = native;

    public string HttpMethod => this.native.Method;
    public string RequestType => this.native.Method;
    /// <summary>
    /// Includes PathBase, so an app mounted under a base path reports its full path.
    /// </summary>
    public string Path => this.native.PathBase.Add(this.native.Path).Value;
    public string RawUrl => this.native.PathBase.Add(this.native.Path).Value + this.native.QueryString.Value;
    /// <summary>
    /// Without a Host header "localhost" is used, so an absolute URI can still be built.
    /// </summary>
    public Uri Url => new(this.native.Host.HasValue ? this.native.GetEncodedUrl() : UriHelper.BuildAbsolute(this.native.Scheme, new HostString("localhost"), this.native.PathBase, this.native.Path, this.native.QueryString));
    /// <summary>
    /// A missing or relative Referer gives null.
    /// </summary>
    public Uri UrlReferrer => Uri.TryCreate(this.native.Headers.Referer.ToString(), UriKind.Absolute, out var uri) ? uri : null;
    public string UserAgent => this.native.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null;
    public string UserHostAddress => this.native.HttpContext.Connection.RemoteIpAddress?.ToString();
    public string ContentType => this.native.ContentType;
    /// <summary>
    /// Uses the charset from Content-Type, otherwise UTF-8.
    /// </summary>
    public Encoding ContentEncoding => MediaTypeHeaderValue.TryParse(this.native.ContentType, out var mt) && mt.Encoding != null ? mt.Encoding : Encoding.UTF8;
    public Stream InputStream => this.native.Body;

    /// <summary>
    /// Built on first use and cached; later changes to the native request are not seen.
    /// </summary>
    public NameValueCollection QueryString => this.queryString ??= ToNameValues(this.native.Query);
    public NameValueCollection Headers => this.headers ??= ToNameValues(this.native.Headers);
    public AhHttpCookieCollection Cookies => this.cookies ??= new AhHttpCookieCollection(this.native.Cookies);

    /// <summary>
    /// The posted form fields; empty when the body is not a form. The module reads the form before
    /// the handler runs, so this does not block.
    /// </summary>
    public NameValueCollection Form
    {
        get
        {
            if (this.form == null)
            {
                // A non-form body gets an empty collection instead of reading the native Form.
                this.form = this.native.HasFormContentType ? ToNameValues(this.native.Form) : new NameValueCollection();
            }

            return this.form;
        }
    }

    public NameValueCollection ServerVariables
    {
        get
        {
            if (this.serverVariables == null)
            {
                var ctx = this.native.HttpContext;
                this.serverVariables = new NameValueCollection
                {
                    ["LOGON_USER"] = ctx.Features.Get<IServerVariablesFeature>()?["LOGON_USER"] ?? ctx.User?.Identity?.Name,
                    ["REMOTE_ADDR"] = this.UserHostAddress,
                    ["REQUEST_METHOD"] = this.HttpMethod,
                    ["SERVER_NAME"] = this.native.Host.Host,
                    ["SERVER_PORT"] = this.native.Host.Port?.ToString(),
                    ["HTTPS"] = this.native.IsHttps ? "on" : "off"
                };
            }

            return this.serverVariables;
        }
    }

    /// <summary>
    /// The same stream as InputStream; nothing extra is buffered.
    /// </summary>
    public Stream GetBufferlessInputStream() => this.native.Body;

    private static NameValueCollection ToNameValues(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> values)
    {
        // Keys ignore case, and repeated keys keep each value: "a=1&A=2" reads back as "1,2".
        var result = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            foreach (var value in pair.Value)
                result.Add(pair.Key, value);
        }

        return result;
    }
}
